/*
 * Decides whether a label template and printer allow one template to be repeated through driver
 * copies instead of many rendered pages. The template must have one page, one Product data band,
 * default settings, an unchanged script and only simple drawing objects. Every expression must be
 * a bare Product column reference, and no event may be set. Separate checks confirm that a simplex
 * printer draws every page from one tray and that a prepared report yields one data-band page per
 * row.
 */
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using FastReport;
using FastReport.Barcode;

namespace NorraDex.Client.Sidecar.Printing;

internal static class LabelCopiesEligibility
{
    internal static bool CanRepeatTemplate(Report report)
    {
        if (!FastReportLabelPrinter.CanUseSettingsCache(report.PrintSettings) ||
            report.DoublePass || report.Pages.Count != 1) return false;
        if (report.Pages[0] is not ReportPage page || page.Columns.Count > 1 ||
            page.UnlimitedWidth || page.UnlimitedHeight || page.Bands.Count != 1) return false;
        if (page.Bands[0] is not DataBand data || data.DataSource?.Name != "Product" || data.Columns.Count > 1 ||
            data.Sort.Count > 0 || !string.IsNullOrWhiteSpace(data.Filter) || data.MaxRows > 0 ||
            !string.IsNullOrEmpty(data.IdColumn) || !string.IsNullOrEmpty(data.ParentIdColumn)) return false;

        // A fresh Report with the same script language supplies the default script, and the fresh
        // TextObject supplies default PrintOn, Duplicates and ProcessAt values.
        using var baseline = new Report { ScriptLanguage = report.ScriptLanguage };
        using var initial = new TextObject();
        // Removing all whitespace before comparing means only formatting changes to the script
        // still count as unchanged.
        if (Regex.Replace(report.ScriptText, @"\s+", "") !=
            Regex.Replace(baseline.ScriptText, @"\s+", "")) return false;

        if (page.Watermark.Text.Contains('[') ||
            page.Duplex is Duplex.Vertical or Duplex.Horizontal ||
            report.PrintSettings.Duplex is Duplex.Vertical or Duplex.Horizontal) return false;
        foreach (Base obj in page.AllObjects)
        {
            if (obj != data && obj is not (TextObject or BarcodeObject or
                ZxingBarcodeObject or PictureObject or ShapeObject or LineObject)) return false;
            if (obj is ReportComponentBase component && (!string.IsNullOrEmpty(component.EvenStyle) ||
                component.PrintOn != initial.PrintOn)) return false;
            if (obj is TextObject text && (text.Duplicates != initial.Duplicates ||
                text.ProcessAt != initial.ProcessAt)) return false;
        }

        // The report itself is appended so its own expressions and events are checked too.
        foreach (var component in report.AllObjects.Cast<Base>().Append(report))
        {
            // Expressions must be blank or exactly one column reference: "Product.sku" passes, but
            // "[Product.sku]" and "Product.price * 2" reject the template.
            if ((component.GetExpressions() ?? Array.Empty<string>()).Any(expression =>
                    !string.IsNullOrWhiteSpace(expression) &&
                    !Regex.IsMatch(expression.Trim(), @"^Product\.[A-Za-z_][A-Za-z0-9_]*$"))) return false;
            // Any string property whose name ends in Event and holds a value rejects the template.
            if (component.GetType().GetProperties().Any(property =>
                    property.PropertyType == typeof(string) && property.Name.EndsWith("Event", StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty((string?)property.GetValue(component)))) return false;
        }
        return true;
    }


    internal static bool HasUniformPaperSource(Report report, LabelPrinterCapabilities capabilities)
    {
        if (capabilities.Duplex != Duplex.Simplex) return false;
        // Apply keeps the current source when the requested one is automatic feed or not offered
        // by the printer.
        int Apply(int requested, int current) => requested == (int)PaperSourceKind.AutomaticFeed ||
            !capabilities.PaperSources.Contains(requested) ? current : requested;

        var page = (ReportPage)report.Pages[0];
        // A fixed source in the settings applies to every page, so it is uniform by definition.
        if (report.PrintSettings.PaperSource != (int)PaperSourceKind.AutomaticFeed) return true;
        // Each position falls back to the one before it. With default tray 7, first-page auto and
        // an offered other-pages tray 4, first is 7 and others is 4, so the result is false.
        var first = Apply(page.FirstPageSource, capabilities.DefaultPaperSource);
        var others = Apply(page.OtherPagesSource, first);
        var last = Apply(page.LastPageSource, others);
        return first == others && others == last;
    }


    internal static bool HasOneRowPerPage(Report report, int rowCount)
    {
        if (report.PreparedPages.Count != rowCount) return false;
        for (var row = 0; row < rowCount; row++)
        {
            // Each prepared page is disposed right after its check.
            using var page = report.PreparedPages.GetPage(row);
            if (page.Bands.Count != 1 || page.Bands[0] is not DataBand) return false;
        }
        return true;
    }
}
