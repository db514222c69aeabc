/*
 * Splits label rows into print jobs so that large quantities can use the printer's native copy
 * count instead of rendering every label. ValidItems filters the input, HasCopiesCandidate decides
 * whether splitting is worth doing, and Build produces the jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraDex.Client.Sidecar.Printing;

internal static class LabelPrintPlanner
{
    internal const int CopiesThreshold = 20;

    internal static LabelPrintItem[] ValidItems(IReadOnlyList<LabelPrintItem> items) =>
        items.Where(item => item.Product != null && item.Copies > 0).ToArray();

    /// <summary>
    /// A lone item qualifies with two or more copies. In a longer list, at least one item needs
    /// more than CopiesThreshold copies.
    /// </summary>
    internal static bool HasCopiesCandidate(IReadOnlyList<LabelPrintItem> items) =>
        items.Count == 1 ? items[0].Copies > 1 : items.Any(item => item.Copies > CopiesThreshold);

    internal static IReadOnlyList<LabelPrintJob> Build(
        IReadOnlyList<LabelPrintItem> items,
        int maximumCopies)
    {
        if (items.Count == 0) return Array.Empty<LabelPrintJob>();

        // Caps the copy count at short.MaxValue, so no job asks for more than 32767 native copies.
        var safeMaximum = Math.Min(maximumCopies, short.MaxValue);
        if (safeMaximum <= 1 || !HasCopiesCandidate(items))
            return [new LabelPrintJob(items, 1)];

        var jobs = new List<LabelPrintJob>();
        var bufferedSmall = new List<LabelPrintItem>();
        foreach (var item in items)
        {
            // Items at or under the threshold are gathered in order into one job that is rendered
            // once. Each larger item first flushes that buffer and is then cut into one-row jobs.
            // Example: A×5, B×50 with a maximum of 20 gives [A]×1, then B with copies 20, 20 and
            // 10.
            if (items.Count != 1 && item.Copies <= CopiesThreshold)
            {
                bufferedSmall.Add(item);
                continue;
            }

            if (bufferedSmall.Count > 0)
            {
                jobs.Add(new LabelPrintJob(bufferedSmall.ToArray(), 1));
                bufferedSmall.Clear();
            }

            var remaining = item.Copies;
            while (remaining > 0)
            {
                var slice = Math.Min(remaining, safeMaximum);
                jobs.Add(new LabelPrintJob([new LabelPrintItem(item.Product, 1)], slice));
                remaining -= slice;
            }
        }

        if (bufferedSmall.Count > 0)
            jobs.Add(new LabelPrintJob(bufferedSmall.ToArray(), 1));

        return jobs;
    }
}

/// <param name="Items">Logical label rows to render.</param>
/// <param name="PrinterCopies">Native copies sent for each rendered row (1-32767).</param>
internal sealed record LabelPrintJob(IReadOnlyList<LabelPrintItem> Items, int PrinterCopies)
{
    internal int RowCount => Items.Sum(item => item.Copies);

    internal int LabelCount
    {
        get
        {
            // Checked arithmetic throws OverflowException instead of wrapping when the product
            // exceeds int.MaxValue.
            checked { return RowCount * PrinterCopies; }
        }
    }
}
