/*
 * Tests the default document templates. Each template is fetched from the sidecar as base64 and
 * written to a temp file, then loaded back, output to PDF or to a captured printer queue, and
 * checked for error codes. The factory's sample DataSet is converted by RequestData into the
 * request's table-of-rows shape. Other tests prepare reports in-process through
 * DocumentReportFactory and compare the named texts on the first prepared page. Each instance owns
 * a sidecar and a temp folder, both removed in Dispose.
 */
using System.Data;
using FastReport;
using FastReport.Data;
using NorraDex.Client.Sidecar.Printing;

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>Default document templates and their output to PDF and to a capture printer.</summary>
public sealed class DocumentTests : IDisposable
{
    private readonly Sidecar sidecar = new();
    /// <summary>
    /// The folder is created at construction, because DefaultTemplate writes into it directly and
    /// Dispose deletes it without checking.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norradex-documents-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        sidecar.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>A request's data: each table's rows as column-value maps.</summary>
    private static Dictionary<string, object?[]> RequestData(DataSet data) =>
        data.Tables.Cast<DataTable>().ToDictionary(table => table.TableName, table => table.Rows.Cast<DataRow>()
            .Select(row => (object?)table.Columns.Cast<DataColumn>().ToDictionary(column => column.ColumnName, column => row.IsNull(column) ? null : row[column]))
            .ToArray());

    private async Task<string> DefaultTemplate(string type)
    {
        // The frxBase64 field is decoded to TYPE.frx, so a second call for the same type
        // overwrites the file.
        var result = await sidecar.Call("fastreport.document.default-template", new { type });
        var path = Path.Combine(folder, type + ".frx");
        File.WriteAllBytes(path, Convert.FromBase64String(result.GetProperty("frxBase64").GetString()!));
        return path;
    }

    [Theory]
    [InlineData("SALE", "SaleLineItem")]
    [InlineData("QUOTE", "QuoteLineItem")]
    [InlineData("LAYBY", "LaybyLineItem")]
    [InlineData("STOCK_ISSUE", "StockIssueLineItem")]
    public async Task Default_template_loads_back_with_its_bands_and_data_sources(string type, string items)
    {
        using var report = new Report();
        report.Load(await DefaultTemplate(type));
        // A default template must hold exactly one page, and it must be a ReportPage.
        var page = Assert.IsType<ReportPage>(Assert.Single(report.Pages));
        Assert.NotNull(page.ReportTitle);
        Assert.NotNull(page.ReportSummary);
        Assert.NotNull(page.PageFooter);
        var itemRows = Assert.IsType<DataBand>(report.FindObject("ItemRows"));
        // Assert.Same checks that the ItemRows band is bound to the very object the report returns
        // for the item source, not a copy.
        Assert.Same(report.GetDataSource(items), itemRows.DataSource);
        Assert.NotEmpty(itemRows.DataSource.Columns);
        Assert.NotNull(itemRows.Header);
    }

    [Fact]
    public async Task Sale_goes_to_a_pdf_and_to_a_printer()
    {
        var frxPath = await DefaultTemplate("SALE");
        var data = RequestData(DocumentReportFactory.CreateSampleData("SALE", 2));
        var pdfPath = Path.Combine(folder, "sale.pdf");
        var result = await sidecar.Call("fastreport.document.output", new { frxPath, documentType = "SALE", data, pdfPath });
        // Both the reported page count and the PDF's page tree count must be 1.
        Assert.Equal(1, result.GetProperty("pages").GetInt32());
        // Reading the PDF as text is enough here, because the header and the /Count marker are
        // ASCII.
        var pdf = File.ReadAllText(pdfPath);
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("/Count 1", pdf);

        // The job list is snapshotted first, so WaitForNew counts only the job this call adds for
        // the queue; it polls for up to 30 seconds.
        var before = Capture.Jobs();
        await sidecar.Call("fastreport.document.output", new { frxPath, documentType = "SALE", data, printerName = "OfficePrinter" });
        var job = Path.Combine(folder, "sale.ps");
        File.WriteAllBytes(job, Assert.Single(Capture.WaitForNew(before, "OfficePrinter", 1)));
        // Ghostscript's txtwrite device extracts the printed text, which must contain the invoice
        // number and a line item's product name.
        var text = Capture.PageText(job);
        Assert.Contains("26-200-000005", text);
        Assert.Contains("COKE 330 ML", text);
    }

    [Theory]
    [InlineData("QUOTE")]
    [InlineData("LAYBY")]
    [InlineData("STOCK_ISSUE")]
    public async Task Other_types_output(string type)
    {
        var pdfPath = Path.Combine(folder, type + ".pdf");
        var data = RequestData(DocumentReportFactory.CreateSampleData(type, 2));
        var result = await sidecar.Call("fastreport.document.output", new { frxPath = await DefaultTemplate(type), documentType = type, data, pdfPath });
        Assert.Equal(1, result.GetProperty("pages").GetInt32());
        // For these types only a one-page result and a non-empty file are checked.
        Assert.True(new FileInfo(pdfPath).Length > 0);
    }

    [Fact]
    public async Task Output_errors()
    {
        var frxPath = await DefaultTemplate("SALE");
        var data = RequestData(DocumentReportFactory.CreateSampleData("SALE", 1));
        var pdfPath = Path.Combine(folder, "error.pdf");
        // Removing one table the template needs gives 20003, and the message names the missing
        // source.
        data.Remove("SaleTaxLine");
        var missing = await sidecar.Error("fastreport.document.output", new { frxPath, documentType = "SALE", data, pdfPath });
        Assert.Equal(20003, missing.ErrorCode);
        Assert.Equal("Missing data source: SaleTaxLine", missing.Message);
        // The same code, 20001, is expected for a request with both pdfPath and printerName, with
        // neither, and with a template path that does not exist.
        Assert.Equal(20001, (await sidecar.Error("fastreport.document.output", new { frxPath, documentType = "SALE", data, pdfPath, printerName = "OfficePrinter" })).ErrorCode);
        Assert.Equal(20001, (await sidecar.Error("fastreport.document.output", new { frxPath, documentType = "SALE", data })).ErrorCode);
        Assert.Equal(20001, (await sidecar.Error("fastreport.document.output", new { frxPath = Path.Combine(folder, "none.frx"), documentType = "SALE", data, pdfPath })).ErrorCode);
        // An unknown documentType is rejected with this message.
        Assert.Equal("Unsupported document type.", (await sidecar.Error("fastreport.document.output", new { frxPath, documentType = "INVOICE", data, pdfPath })).Message);
        // None of the failed calls may leave a PDF behind.
        Assert.False(File.Exists(pdfPath));
    }

    /// <summary>The named texts of a default template's first prepared page, on the sample data as changed.</summary>
    private static List<(string, string)> PreparedTexts(string type, string layout, Action<DataSet> change)
    {
        // Runs in-process, not through the sidecar. The callback edits the sample data before it
        // is registered, and Prepare must return true. Texts from repeated bands keep the same
        // name, so callers search the list with Contains.
        var data = DocumentReportFactory.CreateSampleData(type, 2);
        change(data);
        using var report = DocumentReportFactory.CreateDefault(type, layout);
        DocumentReportFactory.RegisterData(report, data);
        Assert.True(report.Prepare());
        using var page = report.PreparedPages.GetPage(0);
        return page.AllObjects.OfType<TextObject>().Select(text => (text.Name, text.Text)).ToList();
    }

    [Fact]
    public void Prepared_sale_page_carries_the_line_items_and_totals()
    {
        var texts = PreparedTexts("SALE", "A4", data =>
        {
            // Row 1 is the second line item. A total of 1234.5 is shown with two decimals as
            // "1234.50", and so is the sale total 1244.5.
            data.Tables["SaleLineItem"]!.Rows[1]["productName"] = "GREEN TEA";
            data.Tables["SaleLineItem"]!.Rows[1]["totalAmount"] = 1234.5m;
            data.Tables["Sale"]!.Rows[0]["totalAmount"] = 1244.5m;
        });
        Assert.Contains(("Item0", "2"), texts);
        Assert.Contains(("Item2", "GREEN TEA"), texts);
        Assert.Contains(("Item6", "1234.50"), texts);
        Assert.Contains(("TotalValue", "1244.50"), texts);
        Assert.Contains(("Number", "26-200-000005"), texts);
        // The sample fits on one page, so the footer reads "Page 1 / 1".
        Assert.Contains(("PageNumber", "Page 1 / 1"), texts);
    }

    [Fact]
    public void Prepared_pages_evaluate_the_template_expressions_each_way()
    {
        // Each case sets saleType and reprintNumber and gives the expected title and reprint text.
        // SALE is titled INVOICE, and a reprint number of 2 shows "REPRINT #2" while 0 shows
        // nothing.
        foreach (var (saleType, reprintNumber, title, reprint) in new[] { ("SALE", 0, "INVOICE", ""), ("RETURN", 2, "RETURN", "REPRINT #2"), ("EXCHANGE", 0, "EXCHANGE", "") })
        {
            var texts = PreparedTexts("SALE", "A4", data =>
            {
                data.Tables["Sale"]!.Rows[0]["saleType"] = saleType;
                data.Tables["Sale"]!.Rows[0]["saleDate"] = new DateTime(2026, 12, 1, 15, 30, 0);
                data.Tables["PrintSummary"]!.Rows[0]["reprintNumber"] = reprintNumber;
                data.Tables["SalePayment"]!.Rows[0]["amount"] = 75m;
            });
            Assert.Contains(("Title", title), texts);
            Assert.Contains(("Reprint", reprint), texts);
            Assert.Contains(("Date", "2026/12/01"), texts);
            // The first payment of 75 is shown as its name, a colon, two spaces and "75.00".
            Assert.Contains(("PaymentDetail", "Cash:  75.00"), texts);
        }

        // Each case sets the scene, reprint flag, status and due date. An empty scene gives the
        // statement title, CANCELLED gives "LAYBY CANCELLED", and a DBNull due date leaves only
        // "Due: ".
        foreach (var (scene, isReprint, status, dueDate, title, reprint, terms, due) in new[]
        {
            ("PAYMENT", true, "COMPLETED", (object)DBNull.Value, "LAYBY RECEIPT", "REPRINT", "FULLY PAID", "Due: "),
            ("CREATE", false, "CANCELLED", new DateTime(2026, 12, 9), "LAYBY AGREEMENT", "", "LAYBY CANCELLED", "Due: 2026/12/09"),
            ("", false, "ACTIVE", new DateTime(2026, 12, 9), "LAYBY STATEMENT", "", "Goods released once fully paid.", "Due: 2026/12/09"),
        })
        {
            var texts = PreparedTexts("LAYBY", "A4", data =>
            {
                data.Tables["PrintSummary"]!.Rows[0]["scene"] = scene;
                data.Tables["PrintSummary"]!.Rows[0]["isReprint"] = isReprint;
                data.Tables["Layby"]!.Rows[0]["status"] = status;
                data.Tables["Layby"]!.Rows[0]["dueDate"] = dueDate;
            });
            Assert.Contains(("Title", title), texts);
            Assert.Contains(("Reprint", reprint), texts);
            Assert.Contains(("Terms", terms), texts);
            Assert.Contains(("DueDate", due), texts);
        }

        // On the thermal layout only the second payment gets a surcharge of 2.5. Both an empty
        // PaymentFee text and "Fee: 2.50" appear, one for each payment row.
        var thermal = PreparedTexts("LAYBY", "THERMAL_80", data => data.Tables["LaybyPayment"]!.Rows[1]["surchargeAmount"] = 2.5m);
        Assert.Contains(("PaymentFee", ""), thermal);
        Assert.Contains(("PaymentFee", "Fee: 2.50"), thermal);
    }

    [Fact]
    public void Older_layouts_get_the_legacy_sources_and_fields_they_declare()
    {
        using var report = new Report();
        // Registers a table with only the given columns, as an older template's dictionary would
        // declare it.
        void Declare(string name, params string[] columns)
        {
            var table = new DataTable(name);
            foreach (var column in columns) table.Columns.Add(column);
            report.RegisterData(table, name);
        }
        Declare("Store", "tradingName", "phone");
        Declare("Sale", "invoiceNumber", "userName");
        Declare("SaleLine", "totalAmount");
        Declare("Payment", "name");
        var data = DocumentReportFactory.CreateSampleData("SALE", 2);
        // The source payment has no tendered amount, yet the Payment row below shows 18, the sum
        // of the two line totals 10 and 8.
        data.Tables["SalePayment"]!.Rows[0]["tenderedAmount"] = DBNull.Value;
        DocumentReportFactory.RegisterData(report, data);

        Assert.Equal(("Sample Store", "+27 11 000 0000"), ((string)data.Tables["Store"]!.Rows[0]["tradingName"], (string)data.Tables["Store"]!.Rows[0]["phone"]));
        Assert.Equal(("26-200-000005", "Sample user"), ((string)data.Tables["Sale"]!.Rows[0]["invoiceNumber"], (string)data.Tables["Sale"]!.Rows[0]["userName"]));
        // SaleLine rows gain a sequence column that was never declared, numbered 1 and 2.
        Assert.Equal([(1, 10m), (2, 8m)], data.Tables["SaleLine"]!.Rows.Cast<DataRow>().Select(row => ((int)row["sequence"], (decimal)row["totalAmount"])));
        var payment = data.Tables["Payment"]!.Rows[0];
        Assert.Equal(("Cash", 1, 18m), ((string)payment["name"], (int)payment["sequence"], (decimal)payment["tenderedAmount"]));
        // Legacy tables and fields are filled only when declared: Tax was never declared, so it
        // does not exist, and Customer gets no phone column.
        Assert.False(data.Tables.Contains("Tax"));
        Assert.False(data.Tables["Customer"]!.Columns.Contains("phone"));
        // The registered source wraps the same DataTable that the DataSet holds, not a copy.
        Assert.Same(data.Tables["SaleLine"], ((TableDataSource)report.GetDataSource("SaleLine")!).Table);
    }
}
