/*
 * Builds FastReport layouts for layby documents in either an A4 or a 72 mm thermal format, plus a
 * sample DataSet whose table and column names match the bracketed expressions those layouts use.
 * CreateDefault checks the layout name, creates one page and hands it to BuildA4 or BuildThermal.
 * Both builders share the Band, Text, Number, Rule and SummaryRow helpers, and every position and
 * size they pass is in millimetres, converted through Mm. Bands are appended to the page in call
 * order, which is the order they print. Bracketed expressions are evaluated by FastReport at
 * render time against the registered data sources.
 */
using System;
using System.Data;
using Drawing = System.Drawing;
using FastReport;
using FastReport.Barcode;
using FastReport.Format;
using FastReport.Utils;

namespace NorraDex.Client.Sidecar.Printing;

internal static class LaybyReportFactory
{
    /// <summary>
    /// Printable width of the thermal page: 72 mm paper minus two 4 mm margins leaves 64 mm, and
    /// every thermal object is fitted inside it.
    /// </summary>
    private const float ThermalContentWidthMm = 64f;
    /// <summary>
    /// Used both for the thermal page margins and as the barcode's left offset, which centres the
    /// barcode in the content width.
    /// </summary>
    private const float ThermalMarginMm = 4f;
    /// <summary>
    /// Creates one table per data source the layouts reference, filled with consistent sample rows.
    /// The values are positional, so each Rows.Add must follow the column order given to Table. Any
    /// lineCount of zero or less adds no item rows, but totals are still computed as if there were
    /// one line.
    /// </summary>
    internal static DataSet CreateSampleData(int lineCount = 2)
    {
        var data = new DataSet("Document");
        var location = Table(data, "Location", "name", "address", "contactName", "phoneNumber");
        location.Rows.Add("Sample Store", "123 Main Street", "Store manager", "+27 11 000 0000");
        var customer = Table(
            data,
            "Customer",
            "name",
            "companyName",
            "code",
            "email",
            "phoneNumber",
            "address",
            "taxId");
        customer.Rows.Add(
            "Sample customer",
            "",
            "C001",
            "customer@example.com",
            "+27 82 000 0000",
            "Customer address",
            "SAMPLE-TAX-001");
        var user = Table(data, "User", "name");
        user.Rows.Add("Sample user");
        // For example, lineCount 2 gives a total of 1000, previous paid 200, current paid 300,
        // total paid 500 and balance 500. Each line item below is worth 500, so these totals agree
        // with the rows whenever lineCount is at least 1.
        var lineTotal = Math.Max(lineCount, 1) * 500m;
        var previousPaid = lineTotal * 0.2m;
        var currentPaid = lineTotal * 0.3m;
        // All sample dates derive from this one value: the layby date is seven days earlier, and
        // the due date is 30 days later, truncated to midnight.
        var printedAt = new DateTime(2026, 11, 9, 12, 0, 0);
        var layby = Table(
            data,
            "Layby",
            "laybyNumber",
            ("laybyDate", typeof(DateTime)),
            ("dueDate", typeof(DateTime)),
            "status",
            "note",
            ("grossAmount", typeof(decimal)),
            ("discountAmount", typeof(decimal)),
            ("taxAmount", typeof(decimal)),
            ("totalAmount", typeof(decimal)),
            ("totalPaid", typeof(decimal)),
            ("balanceDue", typeof(decimal)),
            ("completedAt", typeof(DateTime)),
            ("cancelledAt", typeof(DateTime)),
            "cartDiscountType",
            ("cartDiscountValue", typeof(decimal)),
            ("cartDiscountAmount", typeof(decimal)));
        // The four DBNull values fill completedAt, cancelledAt, cartDiscountType and
        // cartDiscountValue, and the trailing 0m fills cartDiscountAmount.
        layby.Rows.Add(
            "LB-261109-001",
            printedAt.AddDays(-7),
            printedAt.AddDays(30).Date,
            "ACTIVE",
            "Please retain this document for future payments.",
            lineTotal,
            0m,
            0m,
            lineTotal,
            previousPaid + currentPaid,
            lineTotal - previousPaid - currentPaid,
            DBNull.Value,
            DBNull.Value,
            DBNull.Value,
            DBNull.Value,
            0m);
        var lines = Table(
            data,
            "LaybyLineItem",
            ("sequence", typeof(int)),
            "productName",
            "productSku",
            "productBarcode",
            "note",
            ("quantity", typeof(decimal)),
            ("listUnitPrice", typeof(decimal)),
            ("unitPrice", typeof(decimal)),
            ("grossAmount", typeof(decimal)),
            ("discountAmount", typeof(decimal)),
            ("taxAmount", typeof(decimal)));
        // Each line has quantity 1 at 500. Sequence starts at 0, product names alternate, and the
        // SKU is one-based and zero-padded, e.g. index 0 gives SKU-001.
        for (var index = 0; index < lineCount; index++)
        {
            lines.Rows.Add(
                index,
                index % 2 == 0 ? "Sample product" : "Second sample product",
                $"SKU-{index + 1:000}",
                "6000000000001",
                "",
                1m,
                500m,
                500m,
                500m,
                0m,
                0m);
        }
        // The two payment rows carry the previous and current amounts, so together they equal the
        // layby's totalPaid.
        var payments = PaymentTable(data, "LaybyPayment");
        payments.Rows.Add(
            "sample-payment-1",
            0,
            "Cash",
            previousPaid,
            0m,
            printedAt.AddDays(-7));
        payments.Rows.Add(
            "sample-payment-2",
            1,
            "Card",
            currentPaid,
            0m,
            printedAt);
        // ImportRow copies the second payment into CurrentPayment. This works because both tables
        // come from PaymentTable and share one schema.
        PaymentTable(data, "CurrentPayment").ImportRow(payments.Rows[1]);
        // A single summary row. Scene PAYMENT selects the receipt title, and receivedAmount equals
        // currentPaid because the surcharge is 0.
        Table(
            data,
            "PrintSummary",
            ("subtotal", typeof(decimal)),
            ("previousPaidAmount", typeof(decimal)),
            ("currentPaidAmount", typeof(decimal)),
            ("currentSurchargeAmount", typeof(decimal)),
            ("receivedAmount", typeof(decimal)),
            ("totalPaid", typeof(decimal)),
            ("balanceDue", typeof(decimal)),
            "scene",
            ("isReprint", typeof(bool)),
            ("printedAt", typeof(DateTime))).Rows.Add(
                lineTotal,
                previousPaid,
                currentPaid,
                0m,
                currentPaid,
                previousPaid + currentPaid,
                lineTotal - previousPaid - currentPaid,
                "PAYMENT",
                false,
                printedAt);
        return data;
    }
    /// <summary>
    /// Only "A4" and "THERMAL_80" are accepted; any other value, including null, throws
    /// ArgumentException before any report object is created.
    /// </summary>
    internal static Report CreateDefault(string layout)
    {
        if (layout != "A4" &&
            layout != "THERMAL_80")
        {
            throw new ArgumentException("Unsupported Layby default layout.");
        }
        var thermal = layout == "THERMAL_80";
        var report = new Report();
        // Runs before the builders, because Band looks up each data source by name on this report.
        DocumentReportFactory.RegisterDesignData(report, "LAYBY", 2);
        // The thermal page has unlimited height, so the 297 mm PaperHeight only binds the A4 page
        // and a thermal receipt grows with its content.
        var page = new ReportPage
        {
            Name = thermal ? "Layby80mm" : "LaybyA4",
            PaperWidth = thermal ? 72f : 210f,
            PaperHeight = 297f,
            LeftMargin = thermal ? ThermalMarginMm : 10f,
            RightMargin = thermal ? ThermalMarginMm : 10f,
            TopMargin = thermal ? 3f : 10f,
            BottomMargin = thermal ? 3f : 10f,
            UnlimitedHeight = thermal,
        };
        report.Pages.Add(page);
        if (thermal)
        {
            BuildThermal(report, page);
        }
        else
        {
            BuildA4(report, page);
        }
        // A4 needs a second pass so that [TotalPages#] in its page footer is known. The thermal
        // layout has no page footer.
        report.DoublePass = !thermal;
        return report;
    }
    /// <summary>
    /// The A4 page is 210 mm with 10 mm margins, so rows span 190 mm. Band order is: title, layby
    /// header, items, payment history, current payment, then the summary and a page footer.
    /// </summary>
    private static void BuildA4(Report report, ReportPage page)
    {
        // Tall enough to hold the title rule drawn at 31 mm.
        page.ReportTitle = new ReportTitleBand
        {
            Name = "DocumentTitle",
            Height = 33f * Mm,
        };
        Text(
            page.ReportTitle,
            "LocationName",
            "[Location.name]",
            0,
            0,
            100,
            10,
            18,
            true);
        Text(
            page.ReportTitle,
            "LocationAddress",
            "[Location.address]",
            0,
            11,
            100,
            10,
            9);
        Text(
            page.ReportTitle,
            "LocationPhone",
            "[Location.phoneNumber]",
            0,
            23,
            100,
            6,
            9);
        Text(
            page.ReportTitle,
            "Title",
            SceneTitle(),
            103,
            0,
            87,
            12,
            17,
            true,
            HorzAlign.Right);
        // Prints REPRINT only when PrintSummary.isReprint is true; otherwise the object stays
        // empty.
        Text(
            page.ReportTitle,
            "Reprint",
            "[IIf([PrintSummary.isReprint], \"REPRINT\", \"\")]",
            103,
            15,
            87,
            6,
            9,
            true,
            HorzAlign.Right);
        Rule(page.ReportTitle, "TitleRule", 0, 31, 190);
        // Bound to the Layby table, so this header block prints once for each Layby row.
        var header = Band(report, page, "DocumentHeader", "Layby", 43);
        Text(header, "CustomerHeading", "CUSTOMER", 0, 0, 92, 7, 9, true);
        Text(
            header,
            "CustomerName",
            "[Customer.name]",
            0,
            8,
            92,
            7,
            10,
            true);
        Text(
            header,
            "CustomerAddress",
            "[Customer.address]",
            0,
            16,
            92,
            12,
            9);
        Text(
            header,
            "CustomerPhone",
            "[Customer.phoneNumber]",
            0,
            30,
            92,
            7,
            9);
        Text(
            header,
            "Number",
            "Layby No.: [Layby.laybyNumber]",
            105,
            0,
            85,
            7,
            10,
            true);
        Text(
            header,
            "LaybyDate",
            "Date: [FormatDateTime([Layby.laybyDate], \"yyyy/MM/dd\")]",
            105,
            8,
            85,
            7,
            9);
        Text(
            header,
            "DueDate",
            $"Due: {DueDate()}",
            105,
            16,
            85,
            7,
            9);
        Text(
            header,
            "Status",
            "Status: [Layby.status]",
            105,
            24,
            85,
            7,
            9,
            true);
        Text(
            header,
            "UserName",
            "Served by: [User.name]",
            105,
            32,
            85,
            7,
            9);
        // Each item row prints once per LaybyLineItem row, and its column header repeats on every
        // A4 page.
        var items = Band(report, page, "ItemRows", "LaybyLineItem", 8);
        items.Header = new DataHeaderBand
        {
            Name = "ItemHeader",
            Height = 9f * Mm,
            RepeatOnEveryPage = true,
        };
        // These three arrays are matched by index and must keep the same length. The widths add up
        // to the 190 mm content width.
        var headings = new[] { "Item", "Quantity", "Unit price", "Discount", "Gross" };
        var fields = new[]
        {
            "productName",
            "quantity",
            "unitPrice",
            "discountAmount",
            "grossAmount",
        };
        var widths = new[] { 90f, 22f, 26f, 26f, 26f };
        var left = 0f;
        // The left offset accumulates the widths, so the columns start at 0, 90, 112, 138 and 164
        // mm. The first column is left aligned and the rest right aligned.
        for (var index = 0; index < fields.Length; index++)
        {
            Text(
                items.Header,
                "ItemHeading" + index,
                headings[index],
                left,
                0,
                widths[index],
                9,
                9,
                true,
                index == 0 ? HorzAlign.Left : HorzAlign.Right);
            var value = Text(
                items,
                "Item" + index,
                "[LaybyLineItem." + fields[index] + "]",
                left,
                0,
                widths[index],
                8,
                9,
                horzAlign: index == 0 ? HorzAlign.Left : HorzAlign.Right);
            // Growing each cell to the band's bottom keeps the bottom borders of a row level when
            // one cell, such as a long product name, grows taller.
            value.GrowToBottom = true;
            value.Border.Lines = BorderLines.Bottom;
            value.Border.Color = RuleColor;
            // Index 2 and above are unit price, discount and gross, which get two decimals; the
            // name and quantity columns keep their raw values.
            if (index > 1)
            {
                Number(value);
            }
            left += widths[index];
        }
        // Payment history and the current payment print after the items, in this order, because
        // Band appends to the page.
        AddPayments(report, page, thermal: false);
        AddCurrentPayment(report, page);
        var summary = new ReportSummaryBand
        {
            Name = "Summary",
            Height = 83f * Mm,
            CanGrow = true,
            CanBreak = true,
        };
        page.ReportSummary = summary;
        // Labels sit at 110 mm with a width of 50, and values at 160 mm with a width of 30, ending
        // on the 190 mm edge. The rows are spaced 10 mm apart.
        SummaryRow(summary, "Order total", "[Layby.totalAmount]", 0, 110, 50, 30, true);
        SummaryRow(summary, "Total paid", "[PrintSummary.totalPaid]", 10, 110, 50, 30, true);
        SummaryRow(summary, "Balance due", "[PrintSummary.balanceDue]", 20, 110, 50, 30, true);
        Text(
            summary,
            "NotesHeading",
            "NOTES",
            0,
            3,
            95,
            6,
            9,
            true);
        Text(
            summary,
            "Note",
            "[Layby.note]",
            0,
            12,
            95,
            26,
            9);
        Text(
            summary,
            "Terms",
            GoodsMessage(),
            0,
            45,
            190,
            8,
            9,
            true);
        Text(
            summary,
            "CustomerSignature",
            "Customer signature: ________________________",
            0,
            59,
            95,
            8,
            9);
        Text(
            summary,
            "StoreSignature",
            "Store signature: ________________________",
            105,
            59,
            85,
            8,
            9);
        Text(
            summary,
            "PrintedAt",
            "Printed: [FormatDateTime([PrintSummary.printedAt], \"yyyy/MM/dd HH:mm\")]",
            0,
            73,
            190,
            7,
            8);
        // The footer shows the store name and the page count on every A4 page.
        page.PageFooter = new PageFooterBand
        {
            Name = "PageFooter",
            Height = 10f * Mm,
        };
        Rule(page.PageFooter, "FooterRule", 0, 0, 190);
        Text(
            page.PageFooter,
            "FooterLocation",
            "[Location.name]",
            0,
            2,
            125,
            6,
            8);
        Text(
            page.PageFooter,
            "PageNumber",
            "Page [Page#] / [TotalPages#]",
            140,
            2,
            50,
            6,
            8,
            horzAlign: HorzAlign.Right);
    }
    /// <summary>
    /// The thermal layout has no title band or page footer. Store and layby details go into the
    /// Layby data band, and every object stays within the 64 mm content width.
    /// </summary>
    private static void BuildThermal(Report report, ReportPage page)
    {
        var header = Band(report, page, "DocumentHeader", "Layby", 49);
        Text(
            header,
            "LocationName",
            "[Location.name]",
            0,
            0,
            ThermalContentWidthMm,
            7,
            12,
            true,
            HorzAlign.Center);
        Text(
            header,
            "LocationAddress",
            "[Location.address]",
            0,
            7,
            ThermalContentWidthMm,
            8,
            8,
            horzAlign: HorzAlign.Center);
        Text(
            header,
            "LocationPhone",
            "[Location.phoneNumber]",
            0,
            15,
            ThermalContentWidthMm,
            5,
            8,
            horzAlign: HorzAlign.Center);
        Text(
            header,
            "Title",
            SceneTitle(),
            0,
            21,
            ThermalContentWidthMm,
            6,
            11,
            true,
            HorzAlign.Center);
        // The layby number and an optional " (REPRINT)" suffix are joined into one text object.
        Text(
            header,
            "Number",
            "[Layby.laybyNumber][IIf([PrintSummary.isReprint], \" (REPRINT)\", \"\")]",
            0,
            27,
            ThermalContentWidthMm,
            6,
            9,
            true,
            HorzAlign.Center);
        Text(
            header,
            "CustomerName",
            "Customer: [Customer.name]",
            0,
            34,
            ThermalContentWidthMm,
            6,
            9);
        // Date and due date share one line, each 32 mm wide.
        Text(
            header,
            "LaybyDate",
            "Date: [FormatDateTime([Layby.laybyDate], \"yyyy/MM/dd\")]",
            0,
            40,
            32,
            6,
            8);
        Text(
            header,
            "DueDate",
            $"Due: {DueDate()}",
            32,
            40,
            32,
            6,
            8,
            horzAlign: HorzAlign.Right);
        // Drawn at 48 mm, inside the 49 mm band height.
        Rule(header, "HeaderRule", 0, 48, ThermalContentWidthMm);
        var items = Band(report, page, "ItemRows", "LaybyLineItem", 12);
        Text(
            items,
            "ItemName",
            "[LaybyLineItem.productName]",
            0,
            0,
            ThermalContentWidthMm,
            6,
            9);
        // Unit price is formatted inside the expression because this object mixes text with
        // numbers and gets no Number format.
        Text(
            items,
            "ItemQuantity",
            "[LaybyLineItem.quantity] x [[LaybyLineItem.unitPrice].ToString(\"0.00\") ]",
            0,
            6,
            39,
            6,
            9);
        // The gross starts at 39 mm with a width of 25, ending at the 64 mm edge under the
        // quantity line.
        Number(Text(
            items,
            "ItemGross",
            "[LaybyLineItem.grossAmount]",
            39,
            6,
            25,
            6,
            9,
            horzAlign: HorzAlign.Right));
        // The thermal layout prints payment history but has no separate current-payment section.
        AddPayments(report, page, thermal: true);
        var summary = new ReportSummaryBand
        {
            Name = "Summary",
            Height = 55f * Mm,
            CanGrow = true,
            CanBreak = true,
        };
        page.ReportSummary = summary;
        Rule(summary, "SummaryRule", 0, 0, ThermalContentWidthMm);
        // Rows start 2 mm below the rule and are spaced 6 mm apart. Labels are 39 mm wide and
        // values 25 mm wide, filling the 64 mm content width.
        SummaryRow(summary, "Order total", "[Layby.totalAmount]", 2, 0, 39, 25, true, 6);
        SummaryRow(summary, "Total paid", "[PrintSummary.totalPaid]", 8, 0, 39, 25, true, 6);
        SummaryRow(summary, "Balance due", "[PrintSummary.balanceDue]", 14, 0, 39, 25, true, 6);
        Text(
            summary,
            "Note",
            "[Layby.note]",
            0,
            22,
            ThermalContentWidthMm,
            8,
            8);
        Text(
            summary,
            "Terms",
            GoodsMessage(),
            0,
            31,
            ThermalContentWidthMm,
            7,
            8,
            true,
            HorzAlign.Center);
        // Code 128 barcode of the layby number, without text. It starts 4 mm in and is 56 mm wide,
        // ending at 60 of 64 mm so it is centred. It spans 40 to 52 mm within the 55 mm band.
        summary.Objects.Add(new BarcodeObject
        {
            Name = "LaybyBarcode",
            Barcode = new Barcode128(),
            DataColumn = "Layby.laybyNumber",
            Bounds = new Drawing.RectangleF(ThermalMarginMm * Mm, 40f * Mm, 56f * Mm, 12f * Mm),
            ShowText = false,
        });
    }
    /// <summary>
    /// Used by the A4 layout only. The band prints once per CurrentPayment row: method and date on
    /// the left, and a column of PrintSummary amounts on the right starting at 110 mm.
    /// </summary>
    private static void AddCurrentPayment(Report report, ReportPage page)
    {
        var band = Band(report, page, "CurrentPaymentRows", "CurrentPayment", 46);
        Text(
            band,
            "CurrentPaymentHeading",
            "CURRENT PAYMENT",
            0,
            2,
            100,
            7,
            9,
            true);
        Text(
            band,
            "CurrentPaymentMethod",
            "[CurrentPayment.paymentTypeName]",
            0,
            10,
            100,
            7,
            9);
        Text(
            band,
            "CurrentPaymentDate",
            "[FormatDateTime([CurrentPayment.paidAt], \"yyyy/MM/dd HH:mm\")]",
            0,
            18,
            100,
            7,
            8);
        SummaryRow(
            band,
            "Previously paid",
            "[PrintSummary.previousPaidAmount]",
            8,
            110,
            50,
            30);
        SummaryRow(
            band,
            "This payment",
            "[PrintSummary.currentPaidAmount]",
            16,
            110,
            50,
            30,
            true);
        SummaryRow(
            band,
            "Surcharge",
            "[PrintSummary.currentSurchargeAmount]",
            24,
            110,
            50,
            30);
        SummaryRow(
            band,
            "Received",
            "[PrintSummary.receivedAmount]",
            32,
            110,
            50,
            30);
    }
    /// <summary>
    /// One payment band serves both layouts, with the thermal flag picking all geometry. An A4 row
    /// is a single line of date, method, amount and surcharge columns. A thermal row takes two
    /// lines: date and fee on top, then method and amount.
    /// </summary>
    private static void AddPayments(Report report, ReportPage page, bool thermal)
    {
        var band = Band(report, page, "PaymentRows", "LaybyPayment", thermal ? 10 : 7);
        // The header repeats only on A4 pages, since the thermal page is a single unlimited page.
        band.Header = new DataHeaderBand
        {
            Name = "PaymentHeader",
            Height = (thermal ? 8 : 20) * Mm,
            RepeatOnEveryPage = !thermal,
        };
        Text(
            band.Header,
            "PaymentHeading",
            thermal ? "PAYMENTS" : "PAYMENT HISTORY",
            0,
            thermal ? 1 : 4,
            thermal ? ThermalContentWidthMm : 190,
            thermal ? 6 : 7,
            9,
            true);
        if (!thermal)
        {
            Text(
                band.Header,
                "PaymentDateHeading",
                "Date",
                0,
                12,
                48,
                7,
                8,
                true);
            Text(
                band.Header,
                "PaymentMethodHeading",
                "Method",
                50,
                12,
                76,
                7,
                8,
                true);
            Text(
                band.Header,
                "PaymentAmountHeading",
                "Amount",
                130,
                12,
                30,
                7,
                8,
                true,
                HorzAlign.Right);
            Text(
                band.Header,
                "PaymentSurchargeHeading",
                "Surcharge",
                162,
                12,
                28,
                7,
                8,
                true,
                HorzAlign.Right);
        }
        Text(
            band,
            "PaymentDate",
            "[FormatDateTime([LaybyPayment.paidAt], \"yyyy/MM/dd HH:mm\")]",
            0,
            0,
            thermal ? 30 : 48,
            thermal ? 4 : 6,
            thermal ? 7 : 8);
        Text(
            band,
            "PaymentMethod",
            "[LaybyPayment.paymentTypeName]",
            thermal ? 0 : 50,
            thermal ? 4 : 0,
            thermal ? 39 : 76,
            thermal ? 5 : 7,
            thermal ? 8 : 9);
        Number(Text(
            band,
            "PaymentAmount",
            "[LaybyPayment.amount]",
            thermal ? 39 : 130,
            thermal ? 4 : 0,
            thermal ? 25 : 30,
            thermal ? 5 : 7,
            9,
            horzAlign: HorzAlign.Right));
        if (thermal)
        {
            // Shows "Fee: " followed by the surcharge to two decimals, or nothing when the
            // surcharge is zero. It sits to the right of the date on the first line.
            Text(
                band,
                "PaymentFee",
                "[IIf([LaybyPayment.surchargeAmount] == 0, \"\", \"Fee: \" + [LaybyPayment.surchargeAmount].ToString(\"0.00\"))]",
                30,
                0,
                34,
                4,
                7,
                horzAlign: HorzAlign.Right);
        }
        // The A4 row gives the surcharge its own right-aligned column under the Surcharge heading.
        if (!thermal)
        {
            Number(Text(
                band,
                "PaymentSurcharge",
                "[LaybyPayment.surchargeAmount]",
                162,
                0,
                28,
                7,
                9,
                horzAlign: HorzAlign.Right));
        }
    }
    /// <summary>
    /// Creates a data band from a height in millimetres, binds it to the named data source and
    /// appends it to the page. It can grow but not break, so one record's row is never split across
    /// pages.
    /// </summary>
    internal static DataBand Band(
        Report report,
        ReportPage page,
        string name,
        string source,
        float height)
    {
        var band = new DataBand
        {
            Name = name,
            DataSource = report.GetDataSource(source),
            Height = height * Mm,
            CanGrow = true,
            CanBreak = false,
        };
        page.Bands.Add(band);
        return band;
    }
    /// <summary>
    /// A scene of PAYMENT gives "LAYBY RECEIPT" and CREATE gives "LAYBY AGREEMENT"; any other scene
    /// value gives "LAYBY STATEMENT".
    /// </summary>
    private static string SceneTitle() =>
        "[IIf([PrintSummary.scene] == \"PAYMENT\", \"LAYBY RECEIPT\", " +
        "IIf([PrintSummary.scene] == \"CREATE\", \"LAYBY AGREEMENT\", \"LAYBY STATEMENT\"))]";
    /// <summary>
    /// A due date equal to DateTime.MinValue is treated as absent and prints empty; otherwise it
    /// prints as year/month/day.
    /// </summary>
    private static string DueDate() =>
        "[IIf([Layby.dueDate] == DateTime.MinValue, \"\", " +
        "FormatDateTime([Layby.dueDate], \"yyyy/MM/dd\"))]";
    /// <summary>
    /// Status CANCELLED and COMPLETED get their own messages; any other status prints the
    /// release-on-full-payment terms.
    /// </summary>
    private static string GoodsMessage() =>
        "[IIf([Layby.status] == \"CANCELLED\", \"LAYBY CANCELLED\", " +
        "IIf([Layby.status] == \"COMPLETED\", \"FULLY PAID\", " +
        "\"Goods released once fully paid.\"))]";
    /// <summary>
    /// Every argument is in millimetres or points and becomes report units through Mm. Text objects
    /// can grow, so long values extend downward. The object is returned so callers can add a number
    /// format or borders.
    /// </summary>
    internal static TextObject Text(
        BandBase band,
        string name,
        string value,
        float x,
        float y,
        float width,
        float height,
        float size = 9,
        bool bold = false,
        HorzAlign horzAlign = HorzAlign.Left)
    {
        var text = new TextObject
        {
            Name = name,
            Text = value,
            Bounds = new Drawing.RectangleF(x * Mm, y * Mm, width * Mm, height * Mm),
            Font = new Drawing.Font("Arial", size, bold ? Drawing.FontStyle.Bold : Drawing.FontStyle.Regular),
            HorzAlign = horzAlign,
            VertAlign = VertAlign.Center,
            CanGrow = true,
        };
        band.Objects.Add(text);
        return text;
    }
    /// <summary>
    /// Formats with two decimals, a point separator and no grouping, whatever the machine locale.
    /// For example, 1234.5 prints as 1234.50.
    /// </summary>
    internal static void Number(TextObject value) =>
        value.Format = new NumberFormat
        {
            DecimalDigits = 2,
            UseLocale = false,
            DecimalSeparator = ".",
            GroupSeparator = "",
        };
    /// <summary>
    /// Draws a horizontal line as an empty 0.5 mm high text object whose top border is drawn in
    /// RuleColor.
    /// </summary>
    internal static void Rule(
        BandBase band,
        string name,
        float x,
        float y,
        float width)
    {
        var rule = Text(band, name, "", x, y, width, 0.5f, 9);
        rule.Border.Lines = BorderLines.Top;
        rule.Border.Color = RuleColor;
    }
    /// <summary>
    /// Draws a label and a right-aligned two-decimal value side by side, with the value starting at
    /// x plus labelWidth. Object names drop the label's spaces, so "Balance due" becomes
    /// BalancedueLabel and BalancedueValue. Bold rows also raise the value font to 11 points.
    /// </summary>
    private static void SummaryRow(
        BandBase band,
        string label,
        string expression,
        float y,
        float x,
        float labelWidth,
        float valueWidth,
        bool bold = false,
        float height = 8)
    {
        var name = label.Replace(" ", "");
        Text(
            band,
            name + "Label",
            label,
            x,
            y,
            labelWidth,
            height,
            9,
            bold);
        Number(Text(
            band,
            name + "Value",
            expression,
            x + labelWidth,
            y,
            valueWidth,
            height,
            bold ? 11 : 9,
            bold,
            HorzAlign.Right));
    }
    /// <summary>
    /// Both payment tables use this schema, which keeps the ImportRow copy into CurrentPayment
    /// valid.
    /// </summary>
    private static DataTable PaymentTable(DataSet data, string name) =>
        Table(
            data,
            name,
            "id",
            ("sequence", typeof(int)),
            "paymentTypeName",
            ("amount", typeof(decimal)),
            ("surchargeAmount", typeof(decimal)),
            ("paidAt", typeof(DateTime)));
    /// <summary>
    /// A plain string becomes a string column, and a (string, Type) tuple becomes a typed column.
    /// Any other argument type fails the string cast. The table is added to the DataSet, which
    /// rejects a duplicate table name.
    /// </summary>
    internal static DataTable Table(
        DataSet data,
        string name,
        params object[] columns)
    {
        var table = new DataTable(name);
        foreach (var column in columns)
        {
            if (column is ValueTuple<string, Type> typed)
            {
                table.Columns.Add(typed.Item1, typed.Item2);
            }
            else
            {
                table.Columns.Add((string)column, typeof(string));
            }
        }
        data.Tables.Add(table);
        return table;
    }
    /// <summary>
    /// Report units per millimetre. Every layout value in this class is multiplied by it.
    /// </summary>
    private static readonly float Mm = FastReport.Utils.Units.Millimeters;
    /// <summary>
    /// Light grey used for rules and for the bottom border of A4 item cells.
    /// </summary>
    internal static readonly Drawing.Color RuleColor =
        Drawing.Color.FromArgb(205, 209, 213);
}
