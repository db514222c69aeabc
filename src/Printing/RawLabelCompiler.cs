/*
 * Turns a JSON template of raw TSPL, ZPL or CPCL printer commands into encoded byte jobs, one per
 * product. Parse checks the JSON shape and the command text. Validate adds a field-name check and
 * a dry render. CompileBatch runs both, then renders each item against its row of a product
 * DataTable. Every render gets a fresh RenderState, which the language renderer feeds with
 * encoding declarations and data positions; placeholders are substituted only in text/barcode data
 * and the copies parameter. The final string is encoded with the declared code page, or strict
 * ASCII if none was declared.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>RAW mode is a trusted source-code label language, not a visual template.</summary>
internal static class RawLabelCompiler
{
    /// <summary>
    /// Parsed template; Commands still holds the placeholders.
    /// </summary>
    internal sealed record Document(int SchemaVersion, string CommandLanguage, string Commands);
    /// <summary>
    /// One printer job: the rendered bytes and the copies count that was also written into the
    /// native copies command.
    /// </summary>
    internal sealed record Job(byte[] Bytes, int Copies);

    /// <summary>
    /// Accepts only {{Product.&lt;name&gt;}} with a letter-led name, or {{Print.copies}}; group 1
    /// holds the token without braces, e.g. "Product.price".
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{(Product\.[A-Za-z][A-Za-z0-9_]*|Print\.copies)\}\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exact text that each language's copies command must hold.
    /// </summary>
    private const string Copies = "{{Print.copies}}";
    /// <summary>
    /// Limit on the UTF-8 size of the whole JSON string: 204800 bytes.
    /// </summary>
    private const int MaxDocumentBytes = 200 * 1024;

    /// <summary>
    /// Makes code pages such as 936, 54936 and 1252 resolvable by StrictEncoding.
    /// </summary>
    static RawLabelCompiler() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static Document Parse(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaxDocumentBytes)
            throw new ArgumentException("RAW template exceeds 200 KiB.");

        using var parsed = JsonDocument.Parse(json);
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("RAW template must be a JSON object.");

        var properties = root.EnumerateObject().ToArray();
        // Exactly three distinct property names are required, so an extra key or a repeated key is
        // rejected; schemaVersion must be the integer 1.
        if (properties.Length != 3 || properties.Select(p => p.Name).Distinct().Count() != 3 ||
            !root.TryGetProperty("schemaVersion", out var version) || !version.TryGetInt32(out var schema) || schema != 1 ||
            !root.TryGetProperty("commandLanguage", out var lang) || lang.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("commands", out var commands) || commands.ValueKind != JsonValueKind.String)
            throw new ArgumentException("RAW template requires schemaVersion: 1, commandLanguage and commands.");

        var document = new Document(schema, lang.GetString()!, commands.GetString()!);
        // Among control characters only tab, LF and CR may appear; blank command text is refused.
        if (document.CommandLanguage is not ("TSPL" or "ZPL" or "CPCL") ||
            string.IsNullOrWhiteSpace(document.Commands) ||
            document.Commands.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            throw new ArgumentException("Unsupported RAW language or invalid command text.");
        return document;
    }

    /// <summary>
    /// Checks a template without product data. Each {{Product.x}} must name a column of an empty
    /// product table or match pb_N_price with N from 1. A dry render with no row and one copy then
    /// applies every language rule, with each product value taken as "1". That render also encodes,
    /// so literal text the declared code page cannot hold fails here too.
    /// </summary>
    public static void Validate(string json)
    {
        var template = Parse(json);
        using var prototype = ProductPayload.BuildProductDataTable(Array.Empty<ProductPayload>(), Array.Empty<long>());
        foreach (Match match in Placeholder.Matches(template.Commands))
        {
            var fieldToken = match.Groups[1].Value;
            if (fieldToken.StartsWith("Product.", StringComparison.Ordinal))
            {
                // Drops the 8-character "Product." prefix.
                var field = fieldToken[8..];
                // Price-book columns depend on the price-book ids, so any pb_<n>_price is accepted
                // here; Expand later requires the column to exist in the real table.
                if (!prototype.Columns.Contains(field) && !Regex.IsMatch(field, @"^pb_[1-9][0-9]*_price$"))
                    throw new ArgumentException("Unknown RAW field: " + fieldToken);
            }
        }
        // The bytes are discarded; only exceptions matter.
        Render(template, null, 1);
    }

    public static IReadOnlyList<Job> CompileBatch(string json, IReadOnlyList<LabelPrintItem> items, IReadOnlyList<long> priceBookIds)
    {
        var template = Parse(json);
        // Validate parses the JSON a second time; the template parsed above is the one reused for
        // every item.
        Validate(json);
        if (items.Count is < 1 or > 10000)
            throw new ArgumentException("RAW print requires 1–10000 items.");
        if (items.Any(i => i.Product is null || i.Copies is < 1 or > 9999))
            throw new ArgumentException("RAW print requires products and integer copies between 1 and 9999.");

        // Row i is read for item i below, so the table's rows must follow item order.
        using var table = ProductPayload.BuildProductDataTable(items.Select(i => i.Product), priceBookIds);
        var jobs = new List<Job>(items.Count);
        // Running total across all items, kept as long.
        long totalBytes = 0;
        for (var i = 0; i < items.Count; i++)
        {
            try
            {
                var bytes = Render(template, table.Rows[i], items[i].Copies);
                totalBytes += bytes.Length;
                // Checked after each item, so the batch fails at the first item that pushes the
                // total past 33554432 bytes.
                if (totalBytes > 32 * 1024 * 1024)
                    throw new ArgumentException("RAW batch exceeds 32 MiB.");
                jobs.Add(new(bytes, items[i].Copies));
            }
            catch (Exception error)
            {
                // Any failure, including the size limit and encoder errors, is rethrown with a
                // 1-based item number, e.g. "RAW item 3: …" for items[2], keeping the original as
                // inner exception.
                throw new ArgumentException($"RAW item {i + 1}: {error.Message}", error);
            }
        }
        return jobs;
    }

    /// <summary>
    /// Per-render state: output encoding, the declared code page, and whether text/barcode data was
    /// reached. Row is null in Validate's dry run.
    /// </summary>
    private sealed class RenderState(DataRow? row, int copies)
    {
        /// <summary>
        /// With no declaration, output is strict ASCII (code page 20127), so any non-ASCII
        /// character fails when encoding.
        /// </summary>
        public Encoding Encoding { get; private set; } = StrictEncoding(20127);
        private int? declared;
        private bool dataSeen;

        public void Declare(int codePage)
        {
            // After data only a repeat of the already declared code page passes; a first
            // declaration after data throws because declared is still null, e.g. TSPL "CODEPAGE
            // 936" after a TEXT line.
            if (dataSeen && declared != codePage)
                throw new ArgumentException("Declare encoding before text/barcodes; switching encoding within a template is unsupported.");
            // Two different code pages throw even before any data.
            if (declared is { } old && old != codePage) throw new ArgumentException("Conflicting encoding declarations.");
            Encoding = StrictEncoding(codePage);
            declared = codePage;
        }

        public void MarkData() => dataSeen = true;

        /// <summary>
        /// Returns source with placeholders substituted. data marks a text/barcode data position;
        /// elsewhere only the exact copies token may appear. linearBarcode adds a printable-ASCII
        /// check on the result.
        /// </summary>
        public string Expand(string source, string language, bool data, bool linearBarcode = false)
        {
            // E.g. "{{Print.copies}}x" outside data fails, as does any product placeholder there.
            if (!data && Placeholder.IsMatch(source) && source != Copies)
                throw new ArgumentException("Placeholders are only allowed in text/barcode data and the native copies parameter.");
            // Removing the valid placeholders exposes stray or malformed braces, such as
            // "{{Product.}}" or "{{ Print.copies }}", so they are rejected rather than printed.
            var residual = Placeholder.Replace(source, "");
            if (residual.Contains("{{") || residual.Contains("}}"))
                throw new ArgumentException("Invalid RAW placeholder.");
            var result = Placeholder.Replace(source, match =>
            {
                var token = match.Groups[1].Value;
                // The copies token may also appear inside data.
                if (token == "Print.copies") return copies.ToString(CultureInfo.InvariantCulture);
                if (!data) throw new ArgumentException("Product placeholders require a text/barcode data position.");
                object? rawValue = null;
                if (row is not null)
                {
                    // This check runs against the real table, so a pb_N_price that passed Validate
                    // fails here if its column is absent.
                    if (!row.Table.Columns.Contains(token[8..])) throw new ArgumentException("Unknown or unavailable RAW field: " + token);
                    rawValue = row[token[8..]];
                }
                // In the dry run every product value is "1", so template syntax and encoding are
                // checked without real data.
                var value = row is null ? "1" : FormatValue(token[8..], rawValue);
                // A value holding a newline or other control character is refused, so a
                // substitution cannot start a new command line.
                if (value.Any(char.IsControl)) throw new ArgumentException(token + " contains control characters.");
                // TSPL data sits inside a double-quoted string; quotes and backslashes are
                // refused, not escaped.
                if (language == "TSPL" && value.IndexOfAny(['"', '\\']) >= 0)
                    throw new ArgumentException(token + " contains quotes or backslashes unsupported in TSPL text substitution.");
                // ^ and ~ would begin ZPL commands inside field data; _ is refused too, as the
                // message calls it a hex escape character.
                if (language == "ZPL" && value.IndexOfAny(['^', '~', '_']) >= 0)
                    throw new ArgumentException(token + " contains ZPL control/hex escape characters. Use plain field text.");
                return value;
            });
            // Checked after substitution, so literal template text counts too; only 0x20–0x7E
            // passes, and an all-space result fails.
            if (linearBarcode && (string.IsNullOrWhiteSpace(result) || result.Any(c => c is < ' ' or > '~')))
                throw new ArgumentException("Linear barcode data must contain printable ASCII characters and cannot be empty.");
            return result;
        }
    }

    /// <summary>
    /// DBNull and null give an empty string.
    /// </summary>
    private static string FormatValue(string field, object? value)
    {
        if (value is null or DBNull) return "";
        // Named price columns and pb_N_price holding decimals round to two places half away from
        // zero: 2.345 → "2.35", -2.345 → "-2.35", 5 → "5.00". Other value types fall through to
        // Convert.ToString.
        if ((field is "price" or "promotionPriceOrPrice" or "taxIncludedPrice" or "promotionPrice" or "promotionTaxIncludedPrice" or "cost" ||
            Regex.IsMatch(field, @"^pb_[1-9][0-9]*_price$")) && value is decimal)
        {
            return decimal.Round((decimal)value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Exception fallbacks make an unencodable character throw instead of being replaced.
    /// </summary>
    private static Encoding StrictEncoding(int codePage) =>
        Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>
    /// A fresh state per call, so one item's declaration never carries into another's render.
    /// </summary>
    private static byte[] Render(Document document, DataRow? row, int copies)
    {
        var state = new RenderState(row, copies);
        var text = document.CommandLanguage switch
        {
            "TSPL" => RenderTspl(document.Commands, state),
            "ZPL" => RenderZpl(document.Commands, state),
            "CPCL" => RenderCpcl(document.Commands, state),
            _ => throw new ArgumentException("Unsupported command language.")
        };
        // The encoding is read after the whole text is rendered, so it also applies to command
        // lines written before the declaration.
        return state.Encoding.GetBytes(text);
    }

    /// <summary>
    /// CRLF is folded first, so "a\r\nb\rc" yields three lines with no empty one between.
    /// </summary>
    private static string[] Lines(string commands) => commands.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Blank lines and REM comments are dropped; every other line is trimmed, checked and kept, and
    /// the output uses CRLF with a trailing one.
    /// </summary>
    private static string RenderTspl(string commands, RenderState state)
    {
        var result = new List<string>();
        int print = 0;
        bool printed = false;
        foreach (var raw in Lines(commands))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("REM ", StringComparison.OrdinalIgnoreCase)) continue;
            // Any real line after PRINT fails, which also rules out a second PRINT.
            if (printed) throw new ArgumentException("TSPL PRINT must be the last command.");
            // First token before space or tab, upper-cased, so "text" is handled as TEXT.
            var command = line.Split([' ', '\t'], 2)[0].ToUpperInvariant();
            if (command is "BITMAP" or "DOWNLOAD" or "RUN" or "PUTBMP" or "PUTPCX")
                throw new ArgumentException("Binary/external program commands are unsupported in text RAW templates.");
            if (command == "CODEPAGE")
            {
                // Accepts 936, UTF-8 or "UTF-8" in any case; the line then also passes the general
                // checks in the last else branch.
                var match = Regex.Match(line, @"^CODEPAGE\s+(""UTF-8""|UTF-8|936)\s*$", RegexOptions.IgnoreCase);
                if (!match.Success) throw new ArgumentException("Supported TSPL CODEPAGE values: 936, UTF-8.");
                state.Declare(match.Groups[1].Value == "936" ? 936 : 65001);
            }
            if (command == "PRINT")
            {
                // Spaces around the comma are allowed; the line is rewritten compactly, e.g.
                // "PRINT 1,3" for 3 copies.
                if (!Regex.IsMatch(line, @"^PRINT\s+1\s*,\s*\{\{Print\.copies\}\}$", RegexOptions.IgnoreCase))
                    throw new ArgumentException("TSPL requires PRINT 1,{{Print.copies}}.");
                line = "PRINT 1," + state.Expand(Copies, "TSPL", false);
                print++;
                printed = true;
            }
            else if (command is "TEXT" or "BLOCK" or "BARCODE" or "QRCODE")
            {
                state.MarkData();
                // Quotes pair left to right: in TEXT 10,10,"3",0,1,1,"ABC" the matches are "3" and
                // "ABC", the last one ends the line, and the prefix holds two quotes.
                var matches = Regex.Matches(line, "\"[^\"]*\"");
                if (matches.Count == 0 || matches[^1].Index + matches[^1].Length != line.Length)
                    throw new ArgumentException("TSPL text/barcode data must be a final quoted string.");
                var last = matches[^1];
                var prefix = line[..last.Index];
                RejectPlaceholders(prefix);
                // An odd quote count means the last match is not really the start of a string.
                if (prefix.Count(c => c == '"') % 2 != 0) throw new ArgumentException("Unbalanced TSPL quotes.");
                // Only BARCODE gets the linear check; QRCODE data does not.
                line = prefix + "\"" + state.Expand(last.Value[1..^1], "TSPL", true, command == "BARCODE") + "\"";
            }
            else
            {
                // Non-data lines, CODEPAGE included, may hold no braces at all.
                RejectPlaceholders(line);
                if (line.Count(c => c == '"') % 2 != 0) throw new ArgumentException("Unbalanced TSPL quotes.");
            }
            result.Add(line);
        }
        // Catches a template with no PRINT; a second one fails earlier.
        if (print != 1) throw new ArgumentException("TSPL requires exactly one PRINT command.");
        return string.Join("\r\n", result) + "\r\n";
    }

    /// <summary>
    /// Blank lines are dropped and the rest trimmed. The first line must be the ! header and the
    /// last PRINT, and data commands get their trailing argument substituted.
    /// </summary>
    private static string RenderCpcl(string commands, RenderState state)
    {
        var source = Lines(commands).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        // E.g. "! 0 200 200 400 {{Print.copies}}"; at least one more line must follow.
        if (source.Length < 2 || !Regex.IsMatch(source[0], $@"^!\s+0\s+\d+\s+\d+\s+\d+\s+\{{\{{Print\.copies\}}\}}$"))
            throw new ArgumentException("CPCL requires ! 0 <hres> <vres> <height> {{Print.copies}}.");
        // With 2 copies the header becomes "! 0 200 200 400 2".
        var result = new List<string> { source[0].Replace(Copies, state.Expand(Copies, "CPCL", false)) };
        int print = 0;
        for (var i = 1; i < source.Length; i++)
        {
            var line = source[i];
            var command = line.Split([' ', '\t'], 2)[0].ToUpperInvariant();
            if (command is "ENCODING" or "COUNTRY" or "CHAR-SET")
            {
                var match = Regex.Match(line, @"^(?:ENCODING|COUNTRY|CHAR-SET)\s+(ASCII|UTF-8|GB18030)$", RegexOptions.IgnoreCase);
                if (!match.Success) throw new ArgumentException("Supported CPCL encoding values: ASCII, UTF-8, GB18030.");
                // ASCII → 20127, UTF-8 → 65001, GB18030 → 54936; the line still goes through the
                // else branch checks.
                state.Declare(match.Groups[1].Value.ToUpperInvariant() switch { "ASCII" => 20127, "UTF-8" => 65001, _ => 54936 });
            }
            if (command == "PRINT")
            {
                // Must be exactly "PRINT", case-sensitive, on the last line, which also rules out
                // a second PRINT.
                if (line != "PRINT" || i != source.Length - 1) throw new ArgumentException("CPCL PRINT must be the last command.");
                print++;
            }
            else if (command is "TEXT" or "T180" or "T270" or "TEXT90" or "TEXT180" or "TEXT270" or "BARCODE" or "T90" or "VBARCODE" or "VB" or "B" or "T")
            {
                state.MarkData();
                bool barcode = command is "BARCODE" or "B" or "VBARCODE" or "VB";
                // Data follows five leading tokens for text commands and seven for barcode
                // commands.
                var dataIndex = barcode ? 7 : 5;
                var parts = Regex.Split(line, @"\s+");
                if (parts.Length <= dataIndex) throw new ArgumentException("CPCL text/barcode requires a data argument.");
                // Captures the rest of the line, so data may contain spaces: "T 4 0 30 40 ABC 12"
                // gives "ABC 12".
                var match = Regex.Match(line, $@"^(?:\S+\s+){{{dataIndex}}}(.*)$");
                var prefix = line[..match.Groups[1].Index];
                RejectPlaceholders(prefix);
                line = prefix + state.Expand(match.Groups[1].Value, "CPCL", true, dataIndex == 7);
            }
            else
            {
                // A further "!" would begin a nested job.
                if (command is "!" or "EG" or "CG" or "PCX" or "CONCAT" or "MULTILINE") throw new ArgumentException("CPCL binary, multiline or nested jobs are unsupported.");
                RejectPlaceholders(line);
            }
            result.Add(line);
        }
        if (print != 1) throw new ArgumentException("CPCL requires exactly one PRINT command.");
        return string.Join("\r\n", result) + "\r\n";
    }

    /// <summary>
    /// Scans one two-letter ^ command at a time. Whitespace between commands is dropped and FX
    /// comments are omitted. Field data is substituted, and other arguments are copied trimmed up
    /// to the next ^ or ~.
    /// </summary>
    private static string RenderZpl(string commands, RenderState state)
    {
        var output = new StringBuilder();
        int index = 0, xa = 0, xz = 0, copiesCount = 0;
        // Set by a barcode command and used by the next ^FD only.
        bool barcode = false;
        while (index < commands.Length)
        {
            if (char.IsWhiteSpace(commands[index])) { index++; continue; }
            // Tilde commands and loose text are refused; a ^ needs two more characters.
            if (commands[index] != '^' || index + 3 > commands.Length)
                throw new ArgumentException("ZPL requires standard ^ commands; alternate delimiters and binary data are unsupported.");
            // Case-sensitive, so "^xa" is not XA.
            var command = commands[(index + 1)..(index + 3)];
            index += 3;
            if (command is "FD" or "FX")
            {
                // Field data runs to the first ^FS, so it cannot itself contain ^FS. An ^FX comment
                // runs to the next command and is skipped, with a ^FS that closes it, and never
                // copied to the output.
                var fs = command == "FD" ? commands.IndexOf("^FS", index, StringComparison.Ordinal) : commands.IndexOfAny(['^', '~'], index);
                if (fs < 0) throw new ArgumentException("ZPL FD/FX requires ^FS.");
                var data = commands[index..fs];
                if (command == "FD")
                {
                    state.MarkData();
                    // A lone ^ or ~ other than ^FS would otherwise still reach the output.
                    if (data.IndexOfAny(['^', '~']) >= 0) throw new ArgumentException("ZPL field data cannot contain command delimiters.");
                    output.Append("^FD").Append(state.Expand(data, "ZPL", true, barcode)).Append("^FS");
                    barcode = false;
                }
                // FD resumes after its ^FS; FX skips a ^FS only if it directly ends the comment,
                // otherwise resumes at the next command.
                index = command == "FD" || string.CompareOrdinal(commands, fs, "^FS", 0, 3) == 0 ? fs + 3 : fs;
                continue;
            }
            // E.g. "^FO10,20 ^FD" gives arg "10,20".
            var next = commands.IndexOfAny(['^', '~'], index);
            if (next < 0) next = commands.Length;
            var arg = commands[index..next].Trim();
            if (command == "CI")
            {
                state.Declare(arg switch { "28" => 65001, "27" => 1252, _ => throw new ArgumentException("Supported ZPL ^CI values: 28 (UTF-8), 27 (Windows-1252).") });
            }
            else if (command == "PQ")
            {
                // Only the bare copies token is allowed, so "^PQ{{Print.copies}},0,1" fails.
                if (arg != Copies) throw new ArgumentException("ZPL requires ^PQ{{Print.copies}}.");
                arg = state.Expand(Copies, "ZPL", false);
                copiesCount++;
            }
            else if (command is "CC" or "CT" or "CD" or "FH" or "GF" or "DF" or "XF" or "SF" or "SN" or "FN" or "FV")
            {
                throw new ArgumentException("ZPL alternate delimiters, hex fields, stored/binary formats and serialization are unsupported.");
            }
            else RejectPlaceholders(arg);
            // Any B command except BY sets the flag; the listed codes clear it, so their data
            // skips the linear check.
            if (command.StartsWith('B') && command != "BY") barcode = command is not ("B0" or "B7" or "BB" or "BD" or "BF" or "BO" or "BQ" or "BX");
            // ^XA must be the first command written and take no argument; FX comments before it
            // write nothing.
            if (command == "XA") { xa++; if (output.Length != 0 || arg.Length != 0) throw new ArgumentException("ZPL must start with ^XA."); }
            // Only whitespace may follow ^XZ.
            if (command == "XZ") { xz++; if (arg.Length != 0 || commands[next..].Trim().Length > 0) throw new ArgumentException("ZPL must end with ^XZ."); }
            output.Append('^').Append(command).Append(arg);
            index = next;
        }
        if (xa != 1 || xz != 1 || copiesCount != 1) throw new ArgumentException("ZPL requires one ^XA/^XZ format and one ^PQ copies command.");
        return output.ToString() + "\r\n";
    }

    /// <summary>
    /// Any "{{" or "}}" fails, so literal double braces cannot appear outside data positions.
    /// </summary>
    private static void RejectPlaceholders(string text)
    {
        if (text.Contains("{{") || text.Contains("}}")) throw new ArgumentException("Placeholder is not in a supported data position.");
    }
}
