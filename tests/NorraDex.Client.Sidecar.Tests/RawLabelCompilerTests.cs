/*
 * Tests RawLabelCompiler directly, without the sidecar process: Validate checks a template
 * document and CompileBatch fills it in for each item to give the byte jobs that RAW printing
 * sends. Template builds the document and Item a product whose barcode is C-1. Compile runs a
 * batch with price book 7, requires exactly one job and decodes it as UTF-8. The cases cover the
 * document and command rules of TSPL, ZPL and CPCL, encoding declarations, price formatting,
 * product values that could escape their data, and size limits.
 */
using System.Text;
using System.Text.Json;
using NorraDex.Client.Sidecar.Printing;

namespace NorraDex.Client.Sidecar.Tests;

public sealed class RawLabelCompilerTests
{
    private static string Template(string language, string commands) =>
        JsonSerializer.Serialize(new { schemaVersion = 1, commandLanguage = language, commands });

    private static LabelPrintItem Item(string name = "Cola", decimal price = 1m, int copies = 1, Dictionary<long, decimal?>? priceBooks = null) =>
        new(new ProductPayload { Name = name, Price = price, BarcodeOrSku = "C-1", PriceBookPrices = priceBooks ?? [] }, copies);

    /// <summary>
    /// Single fails the test if the batch yields anything other than one job.
    /// </summary>
    private static string Compile(string language, string commands, params LabelPrintItem[] items) =>
        Encoding.UTF8.GetString(RawLabelCompiler.CompileBatch(Template(language, commands), items, [7]).Single().Bytes);

    /// <summary>
    /// A case with a single argument is a whole document and leaves commands null; otherwise the
    /// two arguments are wrapped by Template. Each case breaks one rule, e.g. a fixed PRINT 1,1
    /// with no copies placeholder, ^PQ taking a Product field, a second PRINT or ^PQ, a command
    /// after PRINT or before ^XA, ^FD without ^FS, two CODEPAGE lines, or a code page declared
    /// after data.
    /// </summary>
    [Theory]
    // The document itself.
    [InlineData("{\"schemaVersion\":2,\"commandLanguage\":\"TSPL\",\"commands\":\"PRINT 1,{{Print.copies}}\"}")]
    [InlineData("{\"schemaVersion\":1,\"commandLanguage\":\"TSPL\",\"commands\":\"PRINT 1,{{Print.copies}}\",\"extra\":1}")]
    [InlineData("{\"schemaVersion\":1,\"commandLanguage\":\"EPL\",\"commands\":\"P1\"}")]
    [InlineData("{\"schemaVersion\":1,\"commandLanguage\":\"TSPL\",\"commands\":\"CLS\\u0007\\nPRINT 1,{{Print.copies}}\"}")]
    // Placeholders only in data positions and the copies parameter, and only known fields.
    [InlineData("TSPL", "SIZE {{Product.name}} mm\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "TEXT 10,10,\"3\",0,1,1,\"{{Product.nope}}\"\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "TEXT 10,10,\"3\",0,1,1,\"{{Product.}}\"\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "TEXT 10,10,\"3\",0,1,1,\"x\"\nPRINT 1,1")]
    [InlineData("ZPL", "^XA^FO{{Product.name}}^FDx^FS^PQ{{Print.copies}}^XZ")]
    [InlineData("ZPL", "^XA^FDx^FS^PQ{{Product.name}}^XZ")]
    [InlineData("CPCL", "! 0 200 200 240 {{Print.copies}}\nTEXT 4 {{Product.name}} 30 40 x\nPRINT")]
    // TSPL structure.
    [InlineData("TSPL", "CLS\nPRINT 1,{{Print.copies}}\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "PRINT 1,{{Print.copies}}\nCLS")]
    [InlineData("TSPL", "BITMAP 0,0,2,2,0,xx\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "SIZE \"50 mm\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "TEXT 10,10,\"x\",0\nPRINT 1,{{Print.copies}}")]
    // ZPL structure.
    [InlineData("ZPL", "^XA^FDx^FS^PQ{{Print.copies}}")]
    [InlineData("ZPL", "^FO1,1^XA^FDx^FS^PQ{{Print.copies}}^XZ")]
    [InlineData("ZPL", "^XA^FDx^FS^PQ{{Print.copies}}^PQ{{Print.copies}}^XZ")]
    [InlineData("ZPL", "^XA~JA^FDx^FS^PQ{{Print.copies}}^XZ")]
    [InlineData("ZPL", "^XA^FDx^PQ{{Print.copies}}^XZ")]
    [InlineData("ZPL", "^XA^FH^FDx^FS^PQ{{Print.copies}}^XZ")]
    // CPCL structure.
    [InlineData("CPCL", "TEXT 4 0 30 40 x\nPRINT")]
    [InlineData("CPCL", "! 0 200 200 240 {{Print.copies}}\nPRINT\nTEXT 4 0 30 40 x")]
    [InlineData("CPCL", "! 0 200 200 240 {{Print.copies}}\n! 0 200 200 240 1\nPRINT")]
    [InlineData("CPCL", "! 0 200 200 240 {{Print.copies}}\nBARCODE 128 1 1 50 10 10\nPRINT")]
    // Encoding declarations: one code page, before any data.
    [InlineData("TSPL", "CODEPAGE 936\nCODEPAGE UTF-8\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "TEXT 10,10,\"3\",0,1,1,\"x\"\nCODEPAGE 936\nPRINT 1,{{Print.copies}}")]
    [InlineData("TSPL", "CODEPAGE 1252\nPRINT 1,{{Print.copies}}")]
    [InlineData("ZPL", "^XA^CI13^FDx^FS^PQ{{Print.copies}}^XZ")]
    [InlineData("CPCL", "! 0 200 200 240 {{Print.copies}}\nENCODING LATIN1\nPRINT")]
    public void Validate_rejects_what_breaks_a_rule(string languageOrDocument, string? commands = null) =>
        Assert.Throws<ArgumentException>(() => RawLabelCompiler.Validate(commands is null ? languageOrDocument : Template(languageOrDocument, commands)));

    /// <summary>
    /// A pb_&lt;id&gt;_price field passes validation for any id, here 42, because the price books
    /// arrive only with the print request.
    /// </summary>
    [Fact]
    public void Validate_accepts_price_book_fields_that_only_print_time_knows() =>
        RawLabelCompiler.Validate(Template("TSPL", "TEXT 10,10,\"3\",0,1,1,\"{{Product.pb_42_price}}\"\nPRINT 1,{{Print.copies}}"));

    [Fact]
    public void Encoding_declarations_set_the_bytes_and_undeclared_text_must_be_ascii()
    {
        // CODEPAGE UTF-8 lets Café through and writes it as UTF-8.
        var tspl = RawLabelCompiler.CompileBatch(Template("TSPL", "CODEPAGE UTF-8\nTEXT 1,1,\"3\",0,1,1,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}"), [Item("Café")], []);
        Assert.Contains("\"Café\"", Encoding.UTF8.GetString(tspl[0].Bytes));
        var zpl = RawLabelCompiler.CompileBatch(Template("ZPL", "^XA^CI27^FD{{Product.name}}^FS^PQ{{Print.copies}}^XZ"), [Item("Café")], []);
        // Under ^CI27 the é becomes the single byte 0xE9, while the rest stays ASCII and the job
        // ends with CRLF after ^XZ.
        Assert.Equal("^XA^CI27^FDCaf"u8.ToArray().Append((byte)0xE9).Concat("^FS^PQ1^XZ\r\n"u8.ToArray()), zpl[0].Bytes);
        var cpcl = RawLabelCompiler.CompileBatch(Template("CPCL", "! 0 200 200 240 {{Print.copies}}\nENCODING GB18030\nTEXT 4 0 30 40 {{Product.name}}\nPRINT"), [Item("茶")], []);
        // ENCODING GB18030 encodes the whole job, header and line ends included, with code page
        // 54936.
        Assert.Equal(Encoding.GetEncoding(54936).GetBytes("! 0 200 200 240 1\r\nENCODING GB18030\r\nTEXT 4 0 30 40 茶\r\nPRINT\r\n"), cpcl[0].Bytes);
        // Without a declaration non-ASCII text is refused, and the message names the failing item,
        // counting from 1.
        var error = Assert.Throws<ArgumentException>(() => Compile("TSPL", "TEXT 1,1,\"3\",0,1,1,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}", Item("Café")));
        Assert.StartsWith("RAW item 1:", error.Message);
    }

    [Fact]
    public void Zpl_comments_run_to_the_next_command_and_are_not_printed()
    {
        // ^FX starts a comment that runs across the newline up to the next ^ command, here ^FO,
        // and is dropped from the output.
        Assert.Equal("^XA^FO20,20^FDCola^FS^PQ1^XZ\r\n", Compile("ZPL", "^XA^FX price label\n^FO20,20^FD{{Product.name}}^FS^PQ{{Print.copies}}^XZ", Item()));
        // A ^FS straight after the comment is dropped with it.
        Assert.Equal("^XA^PQ1^XZ\r\n", Compile("ZPL", "^XA^FX closed^FS^PQ{{Print.copies}}^XZ", Item()));
    }

    [Fact]
    public void Prices_print_with_two_places_rounded_away_from_zero()
    {
        const string commands = "TEXT 1,1,\"3\",0,1,1,\"{{Product.price}}|{{Product.pb_7_price}}|{{Product.taxRate}}\"\nPRINT 1,{{Print.copies}}";
        // 2.345 rounds away from zero to 2.35, price book 7 prints as 1.50, and the unset taxRate
        // prints empty.
        Assert.Contains("\"2.35|1.50|\"", Compile("TSPL", commands, Item(price: 2.345m, priceBooks: new() { [7] = 1.5m })));
        // -2.345 becomes -2.35, and a product without price book 7 leaves that field empty.
        Assert.Contains("\"-2.35||\"", Compile("TSPL", commands, Item(price: -2.345m)));
        var product = new ProductPayload { Name = "x", Price = 7m, TaxRate = 0.125m };
        var bytes = RawLabelCompiler.CompileBatch(Template("TSPL", commands), [new LabelPrintItem(product, 1)], [7])[0].Bytes;
        // taxRate is not formatted as a price, so 0.125 keeps its three places.
        Assert.Contains("\"7.00||0.125\"", Encoding.ASCII.GetString(bytes));
    }

    /// <summary>
    /// Each name would end its quoted or ^FD data early or, for the barcode, leave only a blank, so
    /// compiling throws.
    /// </summary>
    [Theory]
    [InlineData("TSPL", "TEXT 1,1,\"3\",0,1,1,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}", "say \"hi\"")]
    [InlineData("TSPL", "TEXT 1,1,\"3\",0,1,1,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}", "line\nbreak")]
    [InlineData("ZPL", "^XA^FD{{Product.name}}^FS^PQ{{Print.copies}}^XZ", "a^FS")]
    [InlineData("TSPL", "BARCODE 1,1,\"128\",50,1,0,2,2,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}", " ")]
    public void Product_values_cannot_break_out_of_their_data(string language, string commands, string name) =>
        Assert.Throws<ArgumentException>(() => Compile(language, commands, Item(name)));

    [Fact]
    public void Size_and_count_limits()
    {
        var text = "TEXT 1,1,\"3\",0,1,1,\"{{Product.name}}\"\nPRINT 1,{{Print.copies}}";
        // A template over 200 KiB, an empty batch, 10001 items and 10000 copies of one item are
        // each refused, while 9999 copies compile.
        Assert.Throws<ArgumentException>(() => RawLabelCompiler.Validate(Template("TSPL", "REM " + new string('x', 200 * 1024) + "\n" + text)));
        Assert.Throws<ArgumentException>(() => RawLabelCompiler.CompileBatch(Template("TSPL", text), [], []));
        Assert.Throws<ArgumentException>(() => RawLabelCompiler.CompileBatch(Template("TSPL", text), Enumerable.Repeat(Item(), 10001).ToList(), []));
        Assert.Throws<ArgumentException>(() => RawLabelCompiler.CompileBatch(Template("TSPL", text), [Item(copies: 10000)], []));
        Assert.Equal(9999, RawLabelCompiler.CompileBatch(Template("TSPL", text), [Item(copies: 9999)], [])[0].Copies);
        // Labels of about 200 KB pass 32 MiB at the 165th.
        var large = "TEXT 1,1,\"3\",0,1,1,\"" + new string('x', 199 * 1024) + "\"\n" + text;
        // Each compiled label is 199 × 1024 bytes of x plus about 60 bytes of commands, ≈ 203,830
        // bytes; 164 of them are ≈ 33,429,000 bytes, under the 33,554,432 of 32 MiB, and the 165th
        // passes it, though one such template stays under the 200 KiB limit above.
        var error = Assert.Throws<ArgumentException>(() => RawLabelCompiler.CompileBatch(Template("TSPL", large), Enumerable.Repeat(Item(), 170).ToList(), []));
        Assert.StartsWith("RAW item 165: RAW batch exceeds 32 MiB.", error.Message);
    }
}
