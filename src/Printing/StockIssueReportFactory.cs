using System;
using System.Data;
using FastReport;
using static NorraDex.Client.Sidecar.Printing.LaybyReportFactory;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Builds the stock issue print document in its A4 layout, and sample data whose table and column
/// names are the ones that layout binds. Its bands, texts and tables come from the helpers of
/// LaybyReportFactory, its sibling.
/// </summary>
internal static class StockIssueReportFactory
{
    /// <summary>
    /// Builds one row per table except StockIssueLineItem, which gets lineCount rows of quantity 1,
    /// so totalQuantity equals lineCount.
    /// </summary>
    internal static DataSet CreateSampleData(int lineCount = 2)
    {
        var data = new DataSet("Document");
        Table(data, "Location", "name", "address", "phoneNumber")
            .Rows.Add("Sample Store", "123 Main Street", "+27 11 000 0000");
        Table(data, "User", "name").Rows.Add("Sample user");
        Table(
            data,
            "StockIssue",
            "issueNumber",
            ("issueDate", typeof(DateTime)),
            "reason",
            "note",
            ("totalQuantity", typeof(decimal))).Rows.Add(
                "SI-261109-001",
                new DateTime(2026, 11, 9, 12, 0, 0),
                "Internal use",
                "Goods issued from store stock.",
                (decimal)Math.Max(lineCount, 0));
        var lines = Table(
            data,
            "StockIssueLineItem",
            "productSku",
            "productName",
            ("quantity", typeof(decimal)),
            "note");
        for (var index = 0; index < lineCount; index++)
        {
            lines.Rows.Add(
                $"SKU-{index + 1:000}",
                index % 2 == 0 ? "Sample product" : "Second sample product",
                1m,
                "");
        }
        return data;
    }

    /// <summary>
    /// Builds a report with the design data registered and its bands bound to it by name. Only
    /// "A4" is supported.
    /// </summary>
    internal static Report CreateDefault(string layout)
    {
        if (layout != "A4")
        {
            throw new ArgumentException("Unsupported Stock issue default layout.");
        }
        var report = new Report();
        // Bands look up their data sources by name, so the design data comes first.
        DocumentReportFactory.RegisterDesignData(report, "STOCK_ISSUE", 2);
        var page = new ReportPage { Name = "StockIssueA4" };
        report.Pages.Add(page);

        page.ReportTitle = new ReportTitleBand { Name = "DocumentTitle", Height = 33f * Mm };
        Text(page.ReportTitle, "LocationName", "[Location.name]", 0, 0, 100, 10, 18, true);
        Text(page.ReportTitle, "LocationAddress", "[Location.address]", 0, 11, 100, 10, 9);
        Text(page.ReportTitle, "LocationPhone", "[Location.phoneNumber]", 0, 23, 100, 6, 9);
        Text(page.ReportTitle, "Title", "STOCK ISSUE", 103, 0, 87, 12, 17, true, HorzAlign.Right);
        Rule(page.ReportTitle, "TitleRule", 0, 31, 190);

        var header = Band(report, page, "DocumentHeader", "StockIssue", 26);
        Text(header, "Number", "Issue No.: [StockIssue.issueNumber]", 0, 0, 95, 7, 10, true);
        Text(header, "IssueDate", "Date: [FormatDateTime([StockIssue.issueDate], \"yyyy/MM/dd\")]", 105, 0, 85, 7, 9);
        Text(header, "Reason", "Reason: [StockIssue.reason]", 0, 8, 95, 7, 9);
        Text(header, "UserName", "Issued by: [User.name]", 105, 8, 85, 7, 9);

        var items = Band(report, page, "ItemRows", "StockIssueLineItem", 8);
        items.Header = new DataHeaderBand { Name = "ItemHeader", Height = 9f * Mm, RepeatOnEveryPage = true };
        var headings = new[] { "#", "SKU", "Item", "Quantity", "Note" };
        var values = new[] { "[Row#]", "[StockIssueLineItem.productSku]", "[StockIssueLineItem.productName]", "[StockIssueLineItem.quantity]", "[StockIssueLineItem.note]" };
        // 10 + 40 + 90 + 20 + 30 = 190 mm, the A4 width less two 10 mm margins.
        var widths = new[] { 10f, 40f, 90f, 20f, 30f };
        var left = 0f;
        for (var index = 0; index < values.Length; index++)
        {
            var align = index == 3 ? HorzAlign.Right : HorzAlign.Left;
            var heading = Text(items.Header, "ItemHeading" + index, headings[index], left, 0, widths[index], 9, 9, true, align);
            heading.Border.Lines = BorderLines.Top | BorderLines.Bottom;
            heading.Border.Color = RuleColor;
            var value = Text(items, "Item" + index, values[index], left, 0, widths[index], 8, 9, false, align);
            value.GrowToBottom = true;
            value.Border.Lines = BorderLines.Bottom;
            value.Border.Color = RuleColor;
            left += widths[index];
        }

        var summary = new ReportSummaryBand { Name = "Summary", Height = 50f * Mm, CanGrow = true };
        page.ReportSummary = summary;
        Text(summary, "TotalQuantityLabel", "Total quantity", 110, 2, 50, 8, 9, true);
        Number(Text(summary, "TotalQuantityValue", "[StockIssue.totalQuantity]", 160, 2, 30, 8, 11, true, HorzAlign.Right));
        Text(summary, "NotesHeading", "NOTES", 0, 3, 95, 6, 9, true);
        Text(summary, "Note", "[StockIssue.note]", 0, 12, 95, 20, 9);
        Text(summary, "IssuerSignature", "Issued by: ________________________", 0, 38, 95, 8, 9);
        Text(summary, "ReceiverSignature", "Received by: ________________________", 105, 38, 85, 8, 9);

        page.PageFooter = new PageFooterBand { Name = "PageFooter", Height = 10f * Mm };
        Rule(page.PageFooter, "FooterRule", 0, 0, 190);
        Text(page.PageFooter, "FooterLocation", "[Location.name]", 0, 2, 125, 6, 8);
        Text(page.PageFooter, "PageNumber", "Page [Page#] / [TotalPages#]", 140, 2, 50, 6, 8, horzAlign: HorzAlign.Right);
        // [TotalPages#] in the footer needs a first pass that counts the pages.
        report.DoublePass = true;
        return report;
    }

    private static readonly float Mm = FastReport.Utils.Units.Millimeters;
}
