/*
 * Builds FastReport report definitions and matching sample data for SALE, QUOTE, LAYBY and
 * STOCK_ISSUE documents, handing LAYBY and STOCK_ISSUE to their own factories. Sample data is a
 * DataSet of typed DataTables built by the Table helper; RegisterData then registers each table
 * under its name so that band DataSource lookups and bracketed expressions such as [Sale.note]
 * resolve. CreateA4 needs that order: it registers design data first and only then fetches data
 * sources for its bands. CreateWithProductImages builds on the A4 layout and finds objects by the
 * names CreateA4 gives them, so those names must stay in step. Every position and size passed to
 * the helpers is in millimetres and is converted through Mm.
 */
using FastReport;
using FastReport.Data;
using FastReport.Format;
using FastReport.Utils;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NorraDex.Client.Sidecar.Printing;

// Owns the document contracts, sample data, and editable default layouts.
internal static class DocumentReportFactory
{
    /// <summary>
    /// Report units per millimetre; every layout number is multiplied by this, so 34 * Mm is a band
    /// 34 mm tall.
    /// </summary>
    private static readonly float Mm = Units.Millimeters;
    /// <summary>
    /// Border colour for horizontal rules and the lines under table cells.
    /// </summary>
    private static readonly Color RuleColor = Color.FromArgb(205, 209, 213);
    /// <summary>
    /// Fill colour for section headings, column headings and bold summary rows.
    /// </summary>
    private static readonly Color HeaderColor = Color.FromArgb(238, 240, 242);

    /// <summary>
    /// The check is exact and case-sensitive, so "sale" is rejected; a null type matches none of
    /// the constants and also throws ArgumentException.
    /// </summary>
    public static void ValidateType(string type)
    {
        if (type is not ("SALE" or "QUOTE" or "LAYBY" or "STOCK_ISSUE")) throw new ArgumentException("Unsupported document type.");
    }

    /// <summary>
    /// Fills a report with sample rows so it can be designed or previewed without a real document;
    /// lineCount sets how many line items appear.
    /// </summary>
    public static void RegisterDesignData(Report report, string type, int lineCount = 2)
    {
        RegisterData(report, CreateSampleData(type, lineCount));
    }

    public static void RegisterData(Report report, DataSet data)
    {
        // The legacy binding runs only for sale or quote data, and it runs before any table is
        // registered.
        if (data.Tables.Contains("Sale") || data.Tables.Contains("Quote")) DocumentReportLegacyBinding.AddReferencedSources(report, data);
        foreach (DataTable table in data.Tables)
        {
            report.RegisterData(table, table.TableName);
            // Reports saved by an older sidecar can keep row counts from an
            // earlier preview. Refreshing a registered table source makes the
            // detail band follow the current sample/document every time we bind.
            if (report.GetDataSource(table.TableName) is TableDataSource source)
            {
                source.RefreshTable();
                // Enabling the source keeps it available to bands even if a saved report had
                // turned it off.
                source.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Validates first, so an unknown type throws before anything is built. A negative lineCount
    /// makes Enumerable.Range throw ArgumentOutOfRangeException. A lineCount of 0 gives no line
    /// items and a total of 0.
    /// </summary>
    public static DataSet CreateSampleData(string type, int lineCount = 2)
    {
        ValidateType(type);
        if (type == "LAYBY") return LaybyReportFactory.CreateSampleData(lineCount);
        if (type == "STOCK_ISSUE") return StockIssueReportFactory.CreateSampleData(lineCount);
        bool sale = type == "SALE";
        DataSet data = new("Document");
        DataTable location = Table(data, "Location", "name", "address", "contactName", "phoneNumber");
        location.Rows.Add("Sample Store", "123 Main Street", "Store manager", "+27 11 000 0000");
        DataTable customer = Table(data, "Customer", "name", "companyName", "code", "email", "phoneNumber", "address", "taxId");
        customer.Rows.Add("Walk-in customer", "", "C001", "customer@example.com", "", "Customer address", "SAMPLE-TAX-001");
        DataTable user = Table(data, "User", "name");
        user.Rows.Add("Sample user");

        // Lines alternate 10 and 8, the same values the item loop uses, so the header total equals
        // the sum of the lines; lineCount 3 gives 10 + 8 + 10 = 28.
        decimal total = Enumerable.Range(0, lineCount).Sum(i => i % 2 == 0 ? 10m : 8m);
        // The number column comes first and the date column second; row[0] and row[1] below depend
        // on that position.
        DataTable doc = Table(data,
            sale ? "Sale" : "Quote",
            sale ? "receiptNumber" : "quoteNumber", (sale ? "saleDate" : "quoteDate", typeof(DateTime)), "note",
            ("grossAmount", typeof(decimal)), ("discountAmount", typeof(decimal)),
            ("taxAmount", typeof(decimal)), ("totalAmount", typeof(decimal)));
        if (sale)
        {
            doc.Columns.Add("saleType", typeof(string));
            doc.Columns.Add("cancelledAt", typeof(DateTime));
            doc.Columns.Add("netAmount", typeof(decimal));
            doc.Columns.Add("roundingAmount", typeof(decimal));
        }
        else
        {
            doc.Columns.Add("validUntil", typeof(DateTime));
            doc.Columns.Add("status", typeof(string));
            doc.Columns.Add("cartDiscountType", typeof(string));
            doc.Columns.Add("cartDiscountValue", typeof(decimal));
            doc.Columns.Add("cartDiscountAmount", typeof(decimal));
        }
        DataRow row = doc.NewRow();
        row[0] = sale ? "26-200-000005" : "QT-000005";
        row[1] = new DateTime(2026, 6, 6);
        row["note"] = sale ? "Thank you for shopping with us." : "Prices are valid until the date shown above.";
        // Chained assignment sets both amounts to the total; with discount and tax at zero, gross
        // and total agree.
        row["grossAmount"] = row["totalAmount"] = total;
        row["discountAmount"] = row["taxAmount"] = 0m;
        if (sale)
        {
            row["saleType"] = "SALE";
            row["netAmount"] = total;
            row["roundingAmount"] = 0m;
        }
        else
        {
            row["validUntil"] = new DateTime(2026, 6, 20);
            row["status"] = "OPEN";
            row["cartDiscountAmount"] = 0m;
        }
        doc.Rows.Add(row);

        // The sale and quote item tables share these columns, and the type-specific ones are added
        // below.
        DataTable items = Table(data,
            sale ? "SaleLineItem" : "QuoteLineItem",
            ("sequence", typeof(int)), "productName", "productSku", "productBarcode", "productSpecification", ("quantity", typeof(decimal)), ("unitPrice", typeof(decimal)), ("grossAmount", typeof(decimal)),
            ("discountAmount", typeof(decimal)), ("taxAmount", typeof(decimal)), "note");
        if (sale) { items.Columns.Add("netAmount", typeof(decimal)); items.Columns.Add("totalAmount", typeof(decimal)); }
        else items.Columns.Add("listUnitPrice", typeof(decimal));
        // Image bytes are left null in the sample rows; the product-image layout binds its
        // PictureObject to this column.
        items.Columns.Add("productImage", typeof(byte[]));
        for (int i = 0; i < lineCount; i++)
        {
            DataRow item = items.NewRow();
            decimal line = i % 2 == 0 ? 10m : 8m;
            // The sequence starts at 0, but the SKU uses i + 1, so the first line is SKU-001.
            item["sequence"] = i;
            item["productName"] = i % 2 == 0 ? "COKE 330 ML" : "TEST";
            item["productSku"] = $"SKU-{i + 1:000}";
            item["productBarcode"] = "6000000000001";
            item["productSpecification"] = i % 2 == 0 ? "330ml" : "";
            item["quantity"] = 1m;
            item["unitPrice"] = item["grossAmount"] = line;
            item["discountAmount"] = item["taxAmount"] = 0m;
            item["note"] = "";
            if (sale) item["netAmount"] = item["totalAmount"] = line;
            else item["listUnitPrice"] = line;
            items.Rows.Add(item);
        }

        // PrintSummary always holds exactly one row; the payment and status columns exist only for
        // sales.
        DataTable summary = Table(data, "PrintSummary", ("subtotal", typeof(decimal)), ("exclusiveTaxAmount", typeof(decimal)));
        if (sale)
        {
            foreach (string column in new[] { "paidAmount", "amountDue", "changeAmount", "cashbackAmount", "cashbackFeeAmount" }) summary.Columns.Add(column, typeof(decimal));
            summary.Columns.Add("paymentStatus", typeof(string));
            summary.Columns.Add("saleStatus", typeof(string));
            summary.Columns.Add("reprintNumber", typeof(int));
            summary.Columns.Add("originalReceiptNumber", typeof(string));
        }
        DataRow values = summary.NewRow();
        values["subtotal"] = total;
        values["exclusiveTaxAmount"] = 0m;
        if (sale)
        {
            // The paid amount equals the total, so amount due, change and cashback are all zero,
            // which matches the single cash payment below.
            values["paidAmount"] = total; values["amountDue"] = values["changeAmount"] = values["cashbackAmount"] = values["cashbackFeeAmount"] = 0m;
            values["paymentStatus"] = "Paid";
            values["saleStatus"] = "COMPLETED";
            values["reprintNumber"] = 0;
            values["originalReceiptNumber"] = "";
            DataTable payments = Table(data, "SalePayment", ("sequence", typeof(int)), "paymentTypeName", ("paidAt", typeof(DateTime)), ("amount", typeof(decimal)), ("tenderedAmount", typeof(decimal)), ("changeAmount", typeof(decimal)), ("surchargeAmount", typeof(decimal)));
            // One cash payment where the amount and the tendered amount both equal the total and
            // change is zero.
            payments.Rows.Add(0, "Cash", new DateTime(2026, 6, 6, 12, 0, 0), total, total, 0m, 0m);
            DataTable taxLines = Table(data, "SaleTaxLine", ("sequence", typeof(int)), "name", ("rate", typeof(decimal)), ("inclusive", typeof(bool)), ("taxableAmount", typeof(decimal)), ("taxAmount", typeof(decimal)), "calculationType", ("fixedAmount", typeof(decimal)), "calculationLabel");
            // fixedAmount is DBNull because the tax line is a percentage calculation.
            taxLines.Rows.Add(0, "VAT", 0m, true, total, 0m, "PERCENTAGE", DBNull.Value, "0%");
        }
        summary.Rows.Add(values);
        return data;
    }

    /// <summary>
    /// Each column argument is either a bare name, which becomes a string column, or a (name, Type)
    /// tuple. Any other object fails the cast to string. The table is added to the DataSet before
    /// it is returned.
    /// </summary>
    private static DataTable Table(DataSet data, string name, params object[] columns)
    {
        DataTable table = new(name);
        foreach (object column in columns)
            if (column is ValueTuple<string, Type> typed) table.Columns.Add(typed.Item1, typed.Item2);
            else table.Columns.Add((string)column, typeof(string));
        data.Tables.Add(table);
        return table;
    }

    /// <summary>
    /// Layout defaults to "A4". LAYBY and STOCK_ISSUE pass the layout on to their own factories,
    /// and SALE and QUOTE accept only A4.
    /// </summary>
    public static Report CreateDefault(string type, string layout = "A4")
    {
        ValidateType(type);
        if (type == "LAYBY")
            return LaybyReportFactory.CreateDefault(layout);
        if (type == "STOCK_ISSUE")
            return StockIssueReportFactory.CreateDefault(layout);
        if (layout != "A4")
            throw new ArgumentException("SALE and QUOTE only support the A4 default layout.");
        // The sale flag doubles as saleBarcodeLayout, so a default sale gets the barcode columns
        // and a default quote gets the tax column.
        return CreateA4(type, type == "SALE");
    }

    /// <summary>
    /// saleBarcodeLayout is separate from the type: CreateWithProductImages passes false for a
    /// sale, which gives a sale with the tax column and no barcode column.
    /// </summary>
    private static Report CreateA4(string type, bool saleBarcodeLayout)
    {
        Report report = new();
        // Registration has to come first, because GetDataSource below looks up tables by name.
        RegisterDesignData(report, type);
        bool sale = type == "SALE";
        string document = sale ? "Sale" : "Quote";
        string item = document + "LineItem";
        // A 210 mm page with 10 mm margins leaves 190 mm of usable width, so rules span 190 and
        // right-hand blocks end at 190 (110 + 80).
        ReportPage page = new()
        {
            Name = "A4",
            PaperWidth = 210,
            PaperHeight = 297,
            LeftMargin = 10,
            RightMargin = 10,
            TopMargin = 10,
            BottomMargin = 10
        };
        report.Pages.Add(page);

        ReportTitleBand header = new() { Name = "DocumentTitle", Height = 34 * Mm };
        page.ReportTitle = header;
        Text(header, "LocationName", "[Location.name]", 0, 0, 105, 10, 18, true);
        Text(header, "LocationAddress", "[Location.address]", 0, 11, 105, 10, 9);
        Text(header, "LocationPhone", "[Location.phoneNumber]", 0, 22, 105, 6, 9);
        // A sale title shows RETURN or EXCHANGE when saleType is one of those and INVOICE for any
        // other value; a quote always shows QUOTATION.
        Text(header, "Title", sale
            ? "[IIf([Sale.saleType] == \"RETURN\", \"RETURN\", IIf([Sale.saleType] == \"EXCHANGE\", \"EXCHANGE\", \"INVOICE\"))]"
            : "QUOTATION", 110, 0, 80, 10, 20, true, HorzAlign.Right);
        if (sale)
        {
            // Prints nothing while reprintNumber is 0; a value of 2 prints "REPRINT #2".
            Text(header, "Reprint", "[IIf([PrintSummary.reprintNumber] > 0, \"REPRINT #\" + [PrintSummary.reprintNumber].ToString(), \"\")]", 110, 12, 80, 6, 9, true, HorzAlign.Right);
            Text(header, "OriginalReceipt", "[PrintSummary.originalReceiptNumber]", 110, 20, 80, 6, 9, false, HorzAlign.Right);
        }
        Rule(header, "TitleRule", 0, 31, 190);

        // The band is bound to the single Sale or Quote row, so it prints once; its other fields
        // read tables such as Customer and User directly.
        DataBand documentInformation = new() { Name = "DocumentHeader", Height = 41 * Mm, DataSource = report.GetDataSource(document) };
        page.Bands.Add(documentInformation);
        Text(documentInformation, "BillTo", sale ? "BILL TO" : "QUOTE TO", 0, 1, 95, 7, 9, true).FillColor = HeaderColor;
        Text(documentInformation, "Details", "DOCUMENT DETAILS", 105, 1, 85, 7, 9, true).FillColor = HeaderColor;
        Text(documentInformation, "CustomerName", "[Customer.name]", 0, 10, 95, 6, 10, true);
        Text(documentInformation, "CustomerAddress", "[Customer.address]", 0, 17, 95, 11, 9);
        Text(documentInformation, "CustomerPhone", "[Customer.phoneNumber]", 0, 29, 95, 6, 9);
        Text(documentInformation, "NumberLabel", sale ? "Invoice No.:" : "Quote No.:", 105, 10, 30, 6, 9);
        Text(documentInformation, "Number", $"[{document}.{(sale ? "receiptNumber" : "quoteNumber")}]", 137, 10, 53, 6, 9, true);
        Text(documentInformation, "DateLabel", "Date:", 105, 17, 30, 6, 9);
        Text(documentInformation, "Date", $"[FormatDateTime([{document}.{(sale ? "saleDate" : "quoteDate")}], \"yyyy/MM/dd\")]", 137, 17, 53, 6, 9);
        Text(documentInformation, "StatusLabel", sale ? "Payment status:" : "Valid until:", 105, 24, 31, 6, 9);
        Text(documentInformation, "Status", sale ? "[PrintSummary.paymentStatus]" : "[FormatDateTime([Quote.validUntil], \"yyyy/MM/dd\")]", 137, 24, 53, 6, 9);
        Text(documentInformation, "UserLabel", "User:", 105, 31, 30, 6, 9);
        Text(documentInformation, "UserName", "[User.name]", 137, 31, 53, 6, 9);

        // Item rows can grow and break across pages, and their column header repeats on every
        // page.
        DataBand items = new()
        {
            Name = "ItemRows",
            Height = 8 * Mm,
            CanGrow = true,
            CanBreak = true,
            DataSource = report.GetDataSource(item)
        };
        page.Bands.Add(items);
        items.Header = new DataHeaderBand { Name = "ItemHeader", Height = 9 * Mm, RepeatOnEveryPage = true };
        // headers, itemFields and columns are parallel arrays read by one index, and each layout
        // has seven entries. Each width set sums to 190 mm: 8+34+56+16+24+22+30 and
        // 10+68+20+24+22+20+26.
        string[] headers = saleBarcodeLayout ? ["#", "Barcode", "Item", "Quantity", "Unit price", "Discount", "Total"] : ["#", "Item", "Quantity", "Unit price", "Discount", "Tax", sale ? "Total" : "Gross"];
        string[] itemFields = saleBarcodeLayout
            ? ["", "productBarcode", "productName", "quantity", "unitPrice", "discountAmount", "totalAmount"]
            : ["", "productName", "quantity", "unitPrice", "discountAmount", "taxAmount", sale ? "totalAmount" : "grossAmount"];
        float[] columns = saleBarcodeLayout ? [8, 34, 56, 16, 24, 22, 30] : [10, 68, 20, 24, 22, 20, 26];
        float left = 0;
        for (int index = 0; index < itemFields.Length; index++)
        {
            // Barcode and name columns are left-aligned, the first column is centred, and the rest
            // are right-aligned.
            bool alignLeft = itemFields[index] is "productBarcode" or "productName";
            ReportComponentBase itemHeading = Text(items.Header, "Heading" + index, headers[index], left, 0, columns[index], 9, 9, true, alignLeft ? HorzAlign.Left : HorzAlign.Center);
            itemHeading.Border.Lines = BorderLines.Top | BorderLines.Bottom;
            itemHeading.Border.Color = RuleColor;
            itemHeading.FillColor = HeaderColor;
            // Column 0 prints the band's [Row#] counter rather than the zero-based sequence field.
            TextObject itemText = Text(items, "Item" + index, index == 0 ? "[Row#]" : $"[{item}.{itemFields[index]}]", left, 0, columns[index], 8, 9, false, index == 0 ? HorzAlign.Center : (alignLeft ? HorzAlign.Left : HorzAlign.Right));
            itemText.Border.Lines = BorderLines.Bottom;
            itemText.Border.Color = RuleColor;
            itemText.CanGrow = true;
            itemText.GrowToBottom = true;
            // Quantity is not in this list, so it keeps the default formatting.
            if (itemFields[index] is "unitPrice" or "discountAmount" or "taxAmount" or "totalAmount" or "grossAmount")
            {
                SetNumberFormat(itemText);
            }
            // Each column starts where the previous one ended; in the barcode layout the Item
            // column starts at 8 + 34 = 42 mm.
            left += columns[index];
        }

        // A sale needs 70 mm and a quote 42 mm. The barcode layout drops the 7 mm "Tax added" row,
        // so a barcode sale gets 63 mm.
        ReportSummaryBand summary = new() { Name = "Summary", Height = ((sale ? 70 : 42) - (saleBarcodeLayout ? 7 : 0)) * Mm, CanGrow = true };
        page.ReportSummary = summary;
        Text(summary, "NotesHeading", "NOTES", 0, 5, 90, 6, 9, true);
        TextObject note = Text(summary, "Note", "[" + document + ".note]", 0, 12, 95, 25, 9);
        note.CanGrow = true;
        note.VertAlign = VertAlign.Top;
        SummaryRow(summary, "Subtotal", "[" + document + ".grossAmount]", 4);
        SummaryRow(summary, "Discount", "[" + document + ".discountAmount]", 11);
        if (!saleBarcodeLayout)
        {
            SummaryRow(summary, "Tax added", "[PrintSummary.exclusiveTaxAmount]", 18);
        }
        // Summary rows sit 7 mm apart at 4, 11, 18, 25 and 32. Without the tax row, later rows
        // move up 7 mm: a barcode sale puts Rounding at 18 and Total at 25, and a non-barcode sale
        // puts them at 25 and 32.
        float totalTop = (sale ? 32 : 25) - (saleBarcodeLayout ? 7 : 0);
        if (sale) SummaryRow(summary, "Rounding", "[Sale.roundingAmount]", 25 - (saleBarcodeLayout ? 7 : 0));
        SummaryRow(summary, "Total", "[" + document + ".totalAmount]", totalTop, true);
        // A sale can be split across cash, card, or another tender; summarise
        // each captured leg rather than listing only the primary payment.
        if (sale)
        {
            // Payment rows use the same 7 mm shift as the totals above them.
            SummaryRow(summary, "Paid amount", "[PrintSummary.paidAmount]", 42 - (saleBarcodeLayout ? 7 : 0));
            SummaryRow(summary, "Amount due", "[PrintSummary.amountDue]", 49 - (saleBarcodeLayout ? 7 : 0), true);
            SummaryRow(summary, "Change", "[PrintSummary.changeAmount]", 59 - (saleBarcodeLayout ? 7 : 0));
            // This band is added after the item band and prints one line per SalePayment row.
            DataBand paymentRows = new() { Name = "PaymentRows", Height = 7 * Mm, CanGrow = true, DataSource = report.GetDataSource("SalePayment") };
            page.Bands.Add(paymentRows);
            paymentRows.Header = new DataHeaderBand { Name = "PaymentHeader", Height = 12 * Mm };
            Text(paymentRows.Header, "PaymentHeading", "PAYMENT METHOD", 0, 5, 95, 7, 9, true);
            // The amount is formatted with the invariant culture, so it always uses "." and two
            // decimals.
            Text(paymentRows, "PaymentDetail", "[SalePayment.paymentTypeName]:  [[SalePayment.amount].ToString(\"0.00\", System.Globalization.CultureInfo.InvariantCulture)]", 0, 0, 95, 7, 9).CanGrow = true;
        }

        page.PageFooter = new PageFooterBand { Name = "PageFooter", Height = 10 * Mm };
        Rule(page.PageFooter, "FooterRule", 0, 0, 190);
        Text(page.PageFooter, "FooterLocation", "[Location.name]", 0, 2, 120, 6, 8);
        Text(page.PageFooter, "PageNumber", "Page [Page#] / [TotalPages#]", 140, 2, 50, 6, 8, false, HorzAlign.Right);
        // A double pass is needed so that [TotalPages#] is known when the earlier pages are
        // rendered.
        report.DoublePass = true;
        return report;
    }

    public static Report CreateWithProductImages(string type)
    {
        // The menu action deliberately produces an editable clone of the bundled
        // default rather than changing DocumentReportFactory.CreateDefault.
        if (type is not ("SALE" or "QUOTE")) throw new ArgumentException("Product image defaults only support SALE and QUOTE.");
        Report report = CreateA4(type, false);
        // Finds objects by the names CreateA4 gave them. The non-barcode layout has exactly seven
        // columns, Item0 to Item6, which the loop bound of 7 matches.
        DataBand items = (DataBand)report.FindObject("ItemRows");
        items.Height = 24 * Mm;
        // With fixed 24 mm rows, turning off breaking keeps each row and its image on a single
        // page.
        items.CanBreak = false;
        for (int index = 0; index < 7; index++) ((TextObject)report.FindObject("Item" + index)).Height = items.Height;
        // Keep description/name columns wide enough for the 20mm product image
        // and its 2mm padding, as required by the product-image layout.
        foreach (string name in new[] { "Item1", "Heading1" })
        {
            TextObject textObject = (TextObject)report.FindObject(name);
            // Item1 is the name column, which first spans 10 to 78 mm. Moving it to 34 mm with
            // width 44 keeps the same right edge and frees 10 to 34 mm for the image column.
            textObject.Left = 34 * Mm;
            textObject.Width = 44 * Mm;
        }
        ReportComponentBase heading = Text(items.Header, "ProductImageHeading", "Image", 10, 0, 24, 9, 9, true, HorzAlign.Center);
        heading.Border.Lines = BorderLines.Top | BorderLines.Bottom;
        heading.Border.Color = RuleColor;
        heading.FillColor = HeaderColor;
        ReportComponentBase imageCell = Text(items, "ProductImageCell", "", 10, 0, 24, 24, 10);
        imageCell.Border.Lines = BorderLines.Bottom;
        imageCell.Border.Color = RuleColor;
        imageCell.GrowToBottom = true;
        // A 20 mm picture placed at 12 mm left and 2 mm top sits inside the 24 mm cell with 2 mm
        // of padding on each side.
        PictureObject image = new()
        {
            Name = "ProductImage",
            Bounds = new RectangleF(12 * Mm, 2 * Mm, 20 * Mm, 20 * Mm),
            DataColumn = (type == "SALE" ? "SaleLineItem" : "QuoteLineItem") + ".productImage",
            SizeMode = PictureBoxSizeMode.Zoom
        };
        items.Objects.Add(image);
        return report;
    }

    /// <summary>
    /// Positions and sizes are in millimetres. Every text uses Arial, is centred vertically and is
    /// added to the band before it is returned, so callers can keep styling it.
    /// </summary>
    private static TextObject Text(BandBase band, string name, string text, float x, float y, float width, float height, float size = 10, bool bold = false, HorzAlign align = HorzAlign.Left)
    {
        TextObject value = new() { Name = name, Text = text, Bounds = new RectangleF(x * Mm, y * Mm, width * Mm, height * Mm), Font = new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular), HorzAlign = align, VertAlign = VertAlign.Center };
        band.Objects.Add(value);
        return value;
    }

    /// <summary>
    /// A half-millimetre empty text with only a top border draws a horizontal line.
    /// </summary>
    private static void Rule(BandBase band, string name, float x, float y, float width)
    {
        ReportComponentBase line = Text(band, name, "", x, y, width, 0.5f);
        line.Border.Lines = BorderLines.Top;
        line.Border.Color = RuleColor;
    }

    private static void SetNumberFormat(TextObject value)
    {
        // Fixed two decimals with a "." separator and no grouping, whatever the locale; 1234.5
        // prints as 1234.50.
        value.Format = new NumberFormat { DecimalDigits = 2, UseLocale = false, DecimalSeparator = ".", GroupSeparator = "" };
    }

    private static void SummaryRow(BandBase band, string label, string expression, float top, bool bold = false)
    {
        // Object names are the label with spaces removed, so "Amount due" gives AmountDueLabel and
        // AmountDueValue. Bold rows are 9 mm tall with a 12-point value, and the others are 7 mm.
        string objectName = label.Replace(" ", "");
        TextObject caption = Text(band, objectName + "Label", label, 115, top, 45, bold ? 9 : 7, 10, bold);
        TextObject value = Text(band, objectName + "Value", expression, 160, top, 30, bold ? 9 : 7, bold ? 12 : 10, bold, HorzAlign.Right);
        if (bold) caption.FillColor = value.FillColor = HeaderColor;
        SetNumberFormat(value);
    }
}
