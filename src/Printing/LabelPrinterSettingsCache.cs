/*
 * Caches a label printer's paper and tray lookups and its hard-margin measurements. Paper sizes
 * and sources are read once on first use, matched sizes are memoized by requested size and kind,
 * and margins are memoized per paper, orientation, tray, duplex and resolution.
 */
namespace NorraDex.Client.Sidecar.Printing;

using System.Drawing;
using System.Drawing.Printing;

internal sealed class LabelPrinterSettingsCache(
    Func<PaperSize[]> readPaperSizes,
    Func<PaperSource[]> readPaperSources,
    Func<PageSettings, PointF> readHardMargins)
{
    private readonly Func<PageSettings, PointF> readHardMargins = readHardMargins;
    private readonly Lazy<PaperSize[]> paperSizes = new(readPaperSizes);
    private readonly Lazy<PaperSource[]> paperSources = new(readPaperSources);
    private readonly Dictionary<(float Width, float Height, int RawKind), PaperSize> matchedSizes = [];
    private readonly Dictionary<MarginKey, PointF> hardMargins = [];

    internal PaperSize GetPaperSize(float width, float height, int rawKind)
    {
        var key = (width, height, rawKind);
        if (matchedSizes.TryGetValue(key, out var cached)) return cached;
        // A nonzero kind is first matched by both size and kind. Otherwise, or if that finds
        // nothing, any size within tolerance is taken, and failing that a custom size is built.
        var matched = rawKind == 0 ? null : Find(rawKind);
        // Sizes arrive in millimetres while PaperSize uses hundredths of an inch, so 50 mm becomes
        // round(50 / 25.4 * 100) = 197.
        matched ??= Find(0) ?? new PaperSize
        {
            Width = (int)Math.Round(width / 25.4f * 100),
            Height = (int)Math.Round(height / 25.4f * 100)
        };
        matchedSizes.Add(key, matched);
        return matched;

        // Both dimensions must lie within 5 mm, and the first entry in the printer's list that
        // fits wins.
        PaperSize? Find(int raw) => paperSizes.Value.FirstOrDefault(p =>
            Math.Abs(width - (p.Width / 100f * 25.4f)) < 5f &&
            Math.Abs(height - (p.Height / 100f * 25.4f)) < 5f &&
            (raw == 0 || p.RawKind == raw));
    }

    internal PaperSource? GetPaperSource(int rawKind) =>
        paperSources.Value.FirstOrDefault(source => source.RawKind == rawKind);

    internal PointF GetHardMargins(PageSettings page, Duplex duplex, float dpiX, float dpiY)
    {
        var paper = page.PaperSize;
        var key = new MarginKey(
            paper.RawKind, paper.Width, paper.Height, page.Landscape,
            page.PaperSource.RawKind, duplex, dpiX, dpiY);
        // A cache miss measures the margins through the supplied delegate once and stores the
        // result.
        if (hardMargins.TryGetValue(key, out var cached)) return cached;
        var measured = readHardMargins(page);
        hardMargins.Add(key, measured);
        return measured;
    }

    private readonly record struct MarginKey(
        int RawKind,
        int Width,
        int Height,
        bool Landscape,
        int PaperSource,
        Duplex Duplex,
        float DpiX,
        float DpiY);
}
