/*
 * Drives the sidecar against the CUPS capture queues LabelPrinter and OfficePrinter: the printer
 * list, a cash drawer kick sent as a print job, and RAW label templates that are validated and
 * printed. Tests that print snapshot Capture.Jobs first, then wait with WaitForNew for the exact
 * number of new jobs on one queue and compare their raw bytes.
 */
using System.Text;
using System.Text.Json;

namespace NorraDex.Client.Sidecar.Tests;

/// <summary>The printers list, the cash drawer through a printer and RAW labels, on the CUPS capture queues.</summary>
public sealed class PrinterJobTests : IDisposable
{
    private readonly Sidecar sidecar = new();

    public void Dispose() => sidecar.Dispose();

    /// <summary>
    /// Wraps the commands in a schema version 1 document, serialised to the JSON string that the
    /// RPCs take as documentJson.
    /// </summary>
    private static string Template(string language, string commands) =>
        JsonSerializer.Serialize(new { schemaVersion = 1, commandLanguage = language, commands });

    /// <summary>
    /// Placeholders sit only inside quoted data and in the copies slot of PRINT.
    /// </summary>
    private const string Tspl = "SIZE 50 mm,30 mm\nCLS\nTEXT 10,10,\"3\",0,1,1,\"{{Product.name}}\"\nTEXT 10,40,\"3\",0,1,1,\"{{Product.price}}\"\nBARCODE 10,80,\"128\",50,1,0,2,2,\"{{Product.barcodeOrSku}}\"\nPRINT 1,{{Print.copies}}";

    [Fact]
    public async Task Printers_list_holds_the_queues_and_marks_the_default()
    {
        // ToDictionary also fails the test if a queue name repeats.
        var printers = (await sidecar.Call("system.printers.list")).GetProperty("printers").EnumerateArray()
            .ToDictionary(printer => printer.GetProperty("name").GetString()!, printer => printer.GetProperty("isDefault").GetBoolean());
        Assert.True(printers["LabelPrinter"]);
        Assert.False(printers["OfficePrinter"]);
    }

    [Fact]
    public async Task Cash_drawer_kicks_through_a_printer()
    {
        var before = Capture.Jobs();
        var result = await sidecar.Call("cashDrawer.open", new { mode = "printer", printerName = "OfficePrinter", kickBytes = new[] { 27, 112, 0, 25, 250 } });
        Assert.Equal("printer", result.GetProperty("message").GetString());
        // The kick bytes reach the queue unchanged, as exactly one job.
        Assert.Equal([0x1B, 0x70, 0x00, 0x19, 0xFA], Assert.Single(Capture.WaitForNew(before, "OfficePrinter", 1)));

        // No printerName gives 20103; a printer the system does not have gives 20104.
        Assert.Equal(20103, (await sidecar.Error("cashDrawer.open", new { mode = "printer", kickBytes = new[] { 27 } })).ErrorCode);
        Assert.Equal(20104, (await sidecar.Error("cashDrawer.open", new { mode = "printer", printerName = "NoSuchPrinter", kickBytes = new[] { 27 } })).ErrorCode);
    }

    [Fact]
    public async Task Raw_label_validate_accepts_each_language_and_rejects_a_bad_template()
    {
        await sidecar.Call("raw.label.validate", new { documentJson = Template("TSPL", Tspl) });
        await sidecar.Call("raw.label.validate", new { documentJson = Template("ZPL", "^XA^FO20,20^FD{{Product.name}}^FS^PQ{{Print.copies}}^XZ") });
        await sidecar.Call("raw.label.validate", new { documentJson = Template("CPCL", "! 0 200 200 240 {{Print.copies}}\nTEXT 4 0 30 40 {{Product.name}}\nPRINT") });
        // An unknown Product field fails validation with -32060.
        var error = await sidecar.Error("raw.label.validate", new { documentJson = Template("TSPL", "CLS\nTEXT 10,10,\"3\",0,1,1,\"{{Product.nope}}\"\nPRINT 1,{{Print.copies}}") });
        Assert.Equal(-32060, error.ErrorCode);
    }

    [Fact]
    public async Task Raw_label_print_sends_one_job_per_item()
    {
        var before = Capture.Jobs();
        var items = new object[]
        {
            new { product = new { name = "Cola", price = 2.5m, barcodeOrSku = "C-1" }, copies = 3 },
            new { product = new { name = "Tea", price = 7m, barcodeOrSku = "T-2" }, copies = 2 },
        };
        var result = await sidecar.Call("raw.label.print", new { documentJson = Template("TSPL", Tspl), printerName = "LabelPrinter", items });
        // Each item becomes its own job carrying its copies in PRINT, so 3 + 2 copies make 2 jobs
        // and 5 labels; every line ends in CRLF, the last one included, and prices print with two
        // places, 2.5 as 2.50 and 7 as 7.00.
        Assert.Equal(2, result.GetProperty("submittedJobs").GetInt32());
        Assert.Equal(5, result.GetProperty("submittedLabels").GetInt32());
        var jobs = Capture.WaitForNew(before, "LabelPrinter", 2).Select(Encoding.ASCII.GetString).ToArray();
        Assert.Equal(
            ["SIZE 50 mm,30 mm\r\nCLS\r\nTEXT 10,10,\"3\",0,1,1,\"Cola\"\r\nTEXT 10,40,\"3\",0,1,1,\"2.50\"\r\nBARCODE 10,80,\"128\",50,1,0,2,2,\"C-1\"\r\nPRINT 1,3\r\n",
             "SIZE 50 mm,30 mm\r\nCLS\r\nTEXT 10,10,\"3\",0,1,1,\"Tea\"\r\nTEXT 10,40,\"3\",0,1,1,\"7.00\"\r\nBARCODE 10,80,\"128\",50,1,0,2,2,\"T-2\"\r\nPRINT 1,2\r\n"],
            jobs);

        // An unknown printer fails with -32061 after dispatch has started, with no jobs submitted.
        var error = await sidecar.Error("raw.label.print", new { documentJson = Template("TSPL", Tspl), printerName = "NoSuchPrinter", items, priceBookIds = new[] { 4L } });
        Assert.Equal(-32061, error.ErrorCode);
        Assert.Equal(0, Sidecar.Data(error).GetProperty("submittedJobs").GetInt32());
        Assert.True(Sidecar.Data(error).GetProperty("dispatchStarted").GetBoolean());
    }
}
