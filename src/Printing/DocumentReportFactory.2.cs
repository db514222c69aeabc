using System.Data;
using FastReport;
using FastReport.Data;
using FastReport.Format;
using FastReport.Utils;
using TextObject = FastReport.TextObject;
using DataBand = FastReport.DataBand;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Builds the default FastReport templates and their sample design data.
/// Coordinates are given in mm and converted to FastReport units.
/// </summary>
internal static class DocumentReportFactory
{
   private static readonly float Mm = Units.Millimeters;
   private static readonly System.Drawing.Color RuleColor = System.Drawing.Color.FromArgb(205, 209, 213);
   private static readonly System.Drawing.Color HeaderColor = System.Drawing.Color.FromArgb(238, 240, 242);
   /// <summary>Validates the two printable document roots supported by the host.</summary>
   public static void ValidateType(string type)
   {
      if (type != "SALE" && type != "QUOTE")
      {
         throw new ArgumentException("Only SALE and QUOTE are supported.");
      }
   }
   public static void RegisterDesignData(Report report, string type, int lineCount = 2)
   {
      RegisterData(report, CreateSampleData(type, lineCount));
   }

   public static void RegisterData(Report report, DataSet data)
   {
      // Compatibility tables and columns are added before registration so that each one is
      // registered below along with the canonical tables.
      DocumentReportLegacyBinding.AddReferencedSources(report, data);
      foreach (DataTable table in data.Tables)
      {
         report.RegisterData(table, table.TableName);
         if (report.GetDataSource(table.TableName) is TableDataSource source)
         {
            // RefreshTable picks up the columns of a table that may already have been registered
            // under the same name, and Enabled makes it reachable from report expressions.
            source.RefreshTable();
            source.Enabled = true;
         }
      }
   }

   /// <summary>
   /// Builds sample data with the table and column names used by the templates.
   /// </summary>
   public static DataSet CreateSampleData(string type, int lineCount = 2)
   {
      ValidateType(type);
      bool sale = type == "SALE";
      var data = new DataSet("Document");

      var location = Table(data, "Location", "name", "address", "contactName", "phoneNumber");
      location.Rows.Add("Sample Store", "123 Main Street", "Store manager", "+27 11 000 0000");
      var customer = Table(data, "Customer", "name", "companyName", "code", "email", "phoneNumber", "address");
      customer.Rows.Add("Walk-in customer", "", "C001", "customer@example.com", "", "Customer address");
      Table(data, "User", "name").Rows.Add("Sample user");

      // Subtotal follows the same alternating prices as the sample lines: 10, 8, 10 and so on.
      // With three lines it is 28, and with zero lines it is 0.
      decimal subtotal = Enumerable.Range(0, lineCount)
         .Sum(i => i % 2 == 0 ? 10m : 8m);

      var header = Table(data, sale ? "Sale" : "Quote",
         sale ? "receiptNumber" : "quoteNumber", (sale ? "saleDate" : "quoteDate", typeof(DateTime)),
         "note", ("grossAmount", typeof(decimal)), ("discountAmount", typeof(decimal)), ("taxAmount", typeof(decimal)),
         ("totalAmount", typeof(decimal)));
      if (sale)
      {
         header.Columns.Add("saleType", typeof(string));
         header.Columns.Add("cancelledAt", typeof(DateTime));
         header.Columns.Add("netAmount", typeof(decimal));
         header.Columns.Add("roundingAmount", typeof(decimal));
      }
      else
      {
         header.Columns.Add("validUntil", typeof(DateTime));
         header.Columns.Add("status", typeof(string));
         header.Columns.Add("cartDiscountType", typeof(string));
         header.Columns.Add("cartDiscountValue", typeof(decimal));
         header.Columns.Add("cartDiscountAmount", typeof(decimal));
      }

      DataRow headerRow = header.NewRow();
      // Columns 0 and 1 are set by position because their names depend on the document type
      // (receiptNumber/saleDate or quoteNumber/quoteDate).
      headerRow[0] = sale ? "26-200-000005" : "QT-000005";
      headerRow[1] = new DateTime(2026, 6, 6);
      headerRow["note"] = sale ? "Thank you for shopping with us." : "Prices are valid until the date shown above.";
      // With no discount or tax in the sample, gross, net and total all equal the subtotal.
      headerRow["grossAmount"] = headerRow["totalAmount"] = subtotal;
      headerRow["discountAmount"] = headerRow["taxAmount"] = 0m;
      if (sale) { headerRow["saleType"] = "SALE"; headerRow["netAmount"] = subtotal; headerRow["roundingAmount"] = 0m; }
      else { headerRow["validUntil"] = new DateTime(2026, 6, 20); headerRow["status"] = "OPEN"; headerRow["cartDiscountAmount"] = 0m; }
      header.Rows.Add(headerRow);

      var line = Table(data, sale ? "SaleLineItem" : "QuoteLineItem",
         ("sequence", typeof(int)), "productName", "productSku", "productBarcode",
         ("quantity", typeof(decimal)), ("unitPrice", typeof(decimal)), ("grossAmount", typeof(decimal)),
         ("discountAmount", typeof(decimal)), ("taxAmount", typeof(decimal)), "note");
      if (sale) { line.Columns.Add("netAmount", typeof(decimal)); line.Columns.Add("totalAmount", typeof(decimal)); }
      else { line.Columns.Add("listUnitPrice", typeof(decimal)); }
      line.Columns.Add("productImage", typeof(byte[]));
      for (int index = 0; index < lineCount; index++)
      {
         DataRow row = line.NewRow();
         decimal price = index % 2 == 0 ? 10m : 8m;
         // Sequence is zero-based here. The legacy line tables renumber it from 1.
         row["sequence"] = index;
         row["productName"] = index % 2 == 0 ? "COKE 330 ML" : "TEST";
         row["productSku"] = $"SKU-{index + 1:000}";
         row["productBarcode"] = "6000000000001";
         row["quantity"] = 1m;
         row["unitPrice"] = row["grossAmount"] = price;
         row["discountAmount"] = row["taxAmount"] = 0m;
         row["note"] = "";
         if (sale) { row["netAmount"] = row["totalAmount"] = price; }
         else { row["listUnitPrice"] = price; }
         line.Rows.Add(row);
      }

      // PrintSummary always has exactly one row, and the legacy binding reads aliased summary
      // fields from its first row.
      var summary = Table(data, "PrintSummary",
         ("subtotal", typeof(decimal)), ("exclusiveTaxAmount", typeof(decimal)));
      if (sale)
      {
         foreach (string name in new[] { "paidAmount", "amountDue", "changeAmount", "cashbackAmount", "cashbackFeeAmount" })
         {
            summary.Columns.Add(name, typeof(decimal));
         }
         summary.Columns.Add("paymentStatus", typeof(string));
         summary.Columns.Add("saleStatus", typeof(string));
         summary.Columns.Add("reprintNumber", typeof(int));
         summary.Columns.Add("originalReceiptNumber", typeof(string));
      }
      DataRow summaryRow = summary.NewRow();
      summaryRow["subtotal"] = subtotal;
      summaryRow["exclusiveTaxAmount"] = 0m;
      if (sale)
      {
         summaryRow["paidAmount"] = subtotal;
         summaryRow["amountDue"] = summaryRow["changeAmount"] = summaryRow["cashbackAmount"] = summaryRow["cashbackFeeAmount"] = 0m;
         summaryRow["paymentStatus"] = "Paid";
         summaryRow["saleStatus"] = "COMPLETED";
         summaryRow["reprintNumber"] = 0;
         summaryRow["originalReceiptNumber"] = "";
         var payment = Table(data, "SalePayment", ("sequence", typeof(int)),
            "paymentTypeName", ("paidAt", typeof(DateTime)), ("amount", typeof(decimal)),
            ("tenderedAmount", typeof(decimal)), ("changeAmount", typeof(decimal)),
            ("surchargeAmount", typeof(decimal)));
         // Paid and tendered both equal the subtotal, so change, amount due and cashback are all
         // 0.
         payment.Rows.Add(0, "Cash", new DateTime(2026, 6, 6, 12, 0, 0), subtotal, subtotal, 0m, 0m);
         var tax = Table(data, "SaleTaxLine", ("sequence", typeof(int)), "name",
            ("rate", typeof(decimal)), ("inclusive", typeof(bool)), ("taxableAmount", typeof(decimal)),
            ("taxAmount", typeof(decimal)));
         tax.Rows.Add(0, "VAT", 0m, true, subtotal, 0m);
      }
      summary.Rows.Add(summaryRow);
      return data;
   }

   private static DataTable Table(DataSet data, string name, params object[] columns)
   {
      var table = new DataTable(name);
      foreach (object column in columns)
      {
         // Columns given as (name, Type) tuples are typed; bare names become string columns. Any
         // other object would throw on the string cast.
         if (column is ValueTuple<string, Type> typed)
         {
            table.Columns.Add(typed.Item1, typed.Item2);
         }
         else
         {
            table.Columns.Add((string)column, typeof(string));
         }
      }
      // The table is attached to the DataSet before it is returned, so callers only add columns
      // and rows.
      data.Tables.Add(table);
      return table;
   }
   public static Report CreateDefault(string type)
   {
      ValidateType(type);
      var report = new Report();
      // Sample data must be registered before the bands are built, because GetDataSource below
      // looks up these tables by name.
      RegisterDesignData(report, type);
      bool sale = type == "SALE";
      string root = sale ? "Sale" : "Quote";
      string lineRoot = root + "LineItem";
      var page = new ReportPage { Name = "A4", PaperWidth = 210, PaperHeight = 297, LeftMargin = 10, RightMargin = 10, TopMargin = 10, BottomMargin = 10 };
      report.Pages.Add(page);

      var title = new ReportTitleBand { Name = "DocumentTitle", Height = 34 * Mm };
      page.ReportTitle = title;
      Text(title, "LocationName", "[Location.name]", 0, 0, 105, 10, 18, true);
      Text(title, "LocationAddress", "[Location.address]", 0, 11, 105, 10, 9);
      Text(title, "LocationPhone", "[Location.phoneNumber]", 0, 22, 105, 6, 9);
      // Sale titles read RETURN or EXCHANGE for those sale types and INVOICE for every other
      // value.
      Text(title, "Title", sale ? "[IIf([Sale.saleType] == \"RETURN\", \"RETURN\", IIf([Sale.saleType] == \"EXCHANGE\", \"EXCHANGE\", \"INVOICE\"))]" : "QUOTATION",
         110, 0, 80, 10, 20, true, HorzAlign.Right);
      if (sale)
      {
         // The reprint caption stays blank for reprintNumber 0 and shows "REPRINT #n" only when
         // the number is positive.
         Text(title, "Reprint", "[IIf([PrintSummary.reprintNumber] > 0, \"REPRINT #\" + [PrintSummary.reprintNumber].ToString(), \"\")]",
            110, 12, 80, 6, 9, true, HorzAlign.Right);
         Text(title, "OriginalReceipt", "[PrintSummary.originalReceiptNumber]", 110, 20, 80, 6, 9, false, HorzAlign.Right);
      }
      Rule(title, "TitleRule", 0, 31, 190);

      // The header band iterates the one-row root table, so its fields print once.
      var header = new DataBand { Name = "DocumentHeader", Height = 41 * Mm, DataSource = report.GetDataSource(root) };
      page.Bands.Add(header);
      Text(header, "BillTo", sale ? "BILL TO" : "QUOTE TO", 0, 1, 95, 7, 9, true).FillColor = HeaderColor;
      Text(header, "Details", "DOCUMENT DETAILS", 105, 1, 85, 7, 9, true).FillColor = HeaderColor;
      Text(header, "CustomerName", "[Customer.name]", 0, 10, 95, 6, 10, true);
      Text(header, "CustomerAddress", "[Customer.address]", 0, 17, 95, 11, 9);
      Text(header, "CustomerPhone", "[Customer.phoneNumber]", 0, 29, 95, 6, 9);
      Text(header, "NumberLabel", sale ? "Invoice No.:" : "Quote No.:", 105, 10, 30, 6, 9);
      Text(header, "Number", $"[{root}.{(sale ? "receiptNumber" : "quoteNumber")}]", 137, 10, 53, 6, 9, true);
      Text(header, "DateLabel", "Date:", 105, 17, 30, 6, 9);
      Text(header, "Date", $"[FormatDateTime([{root}.{(sale ? "saleDate" : "quoteDate")}], \"yyyy/MM/dd\")]", 137, 17, 53, 6, 9);
      Text(header, "StatusLabel", sale ? "Payment status:" : "Valid until:", 105, 24, 31, 6, 9);
      Text(header, "Status", sale ? "[PrintSummary.paymentStatus]" : "[FormatDateTime([Quote.validUntil], \"yyyy/MM/dd\")]", 137, 24, 53, 6, 9);
      Text(header, "UserLabel", "User:", 105, 31, 30, 6, 9);
      Text(header, "UserName", "[User.name]", 137, 31, 53, 6, 9);

      var items = new DataBand { Name = "ItemRows", Height = 8 * Mm, CanGrow = true, CanBreak = true, DataSource = report.GetDataSource(lineRoot) };
      page.Bands.Add(items);
      items.Header = new DataHeaderBand { Name = "ItemHeader", Height = 9 * Mm, RepeatOnEveryPage = true };
      string[] labels = { "#", "Item", "Quantity", "Unit price", "Discount", "Tax", sale ? "Total" : "Gross" };
      string[] fields = { "", "productName", "quantity", "unitPrice", "discountAmount", "taxAmount", sale ? "totalAmount" : "grossAmount" };
      // The widths sum to 190 mm, which is the A4 width of 210 mm less the two 10 mm margins. The
      // title and footer rules use the same 190 mm.
      float[] widths = { 10, 68, 20, 24, 22, 20, 26 };
      float left = 0;
      for (int index = 0; index < fields.Length; index++)
      {
         var heading = (ReportComponentBase)Text(items.Header, "Heading" + index, labels[index], left, 0, widths[index], 9, 9, true,
            index == 1 ? HorzAlign.Left : HorzAlign.Center);
         heading.Border.Lines = BorderLines.Top | BorderLines.Bottom;
         heading.Border.Color = RuleColor;
         heading.FillColor = HeaderColor;
         // Column 0 shows the band's row number rather than a data field, which is why its field
         // name is empty.
         var cell = (ReportComponentBase)Text(items, "Item" + index, index == 0 ? "[Row#]" : $"[{lineRoot}.{fields[index]}]",
            left, 0, widths[index], 8, 9, false, index == 0 ? HorzAlign.Center : index == 1 ? HorzAlign.Left : HorzAlign.Right);
         cell.Border.Lines = BorderLines.Bottom;
         cell.Border.Color = RuleColor;
         cell.CanGrow = true;
         cell.GrowToBottom = true;
         // Columns from index 3 onward (unit price, discount, tax, total) are money and get the
         // fixed two-decimal format. Quantity keeps its default format.
         if (index >= 3) { SetNumberFormat((TextObject)cell); }
         left += widths[index];
      }

      // The sale summary is taller (70 mm against 42 mm) because it adds rounding, paid, amount
      // due and change rows. The quote total sits at 25 mm, where the sale has its rounding row.
      var summary = new ReportSummaryBand { Name = "Summary", Height = (sale ? 70 : 42) * Mm, CanGrow = true };
      page.ReportSummary = summary;
      Text(summary, "NotesHeading", "NOTES", 0, 5, 90, 6, 9, true);
      TextObject note = Text(summary, "Note", "[" + root + ".note]", 0, 12, 95, 25, 9);
      note.CanGrow = true;
      note.VertAlign = VertAlign.Top;
      SummaryRow(summary, "Subtotal", "[" + root + ".grossAmount]", 4, false);
      SummaryRow(summary, "Discount", "[" + root + ".discountAmount]", 11, false);
      SummaryRow(summary, "Tax added", "[PrintSummary.exclusiveTaxAmount]", 18, false);
      float totalTop = sale ? 32 : 25;
      if (sale)
      {
         SummaryRow(summary, "Rounding", "[Sale.roundingAmount]", 25, false);
      }
      SummaryRow(summary, "Total", "[" + root + ".totalAmount]", totalTop, true);
      if (sale)
      {
         SummaryRow(summary, "Paid amount", "[PrintSummary.paidAmount]", 42, false);
         SummaryRow(summary, "Amount due", "[PrintSummary.amountDue]", 49, true);
         SummaryRow(summary, "Change", "[PrintSummary.changeAmount]", 59, false);
         // The payment band is added after the item band, so payments print below the items. It is
         // bound to SalePayment, which only the sale data defines.
         var payments = new DataBand { Name = "PaymentRows", Height = 7 * Mm, CanGrow = true,
            DataSource = report.GetDataSource("SalePayment") };
         page.Bands.Add(payments);
         payments.Header = new DataHeaderBand { Name = "PaymentHeader", Height = 12 * Mm };
         Text(payments.Header, "PaymentHeading", "PAYMENT METHOD", 0, 5, 95, 7, 9, true);
         ((ReportComponentBase)Text(payments, "PaymentDetail", "[SalePayment.paymentTypeName]:  [[SalePayment.amount].ToString(\"0.00\", System.Globalization.CultureInfo.InvariantCulture)]", 0, 0, 95, 7, 9)).CanGrow = true;
      }

      page.PageFooter = new PageFooterBand { Name = "PageFooter", Height = 10 * Mm };
      Rule(page.PageFooter, "FooterRule", 0, 0, 190);
      Text(page.PageFooter, "FooterLocation", "[Location.name]", 0, 2, 120, 6, 8);
      Text(page.PageFooter, "PageNumber", "Page [Page#] / [TotalPages#]", 140, 2, 50, 6, 8, false, HorzAlign.Right);

      // A second pass is needed so that [TotalPages#] is known when the footer prints.
      report.DoublePass = true;
      return report;
   }

   /// <summary>
   /// Default layout with an extra column that shows each line's product image.
   /// </summary>
   public static Report CreateWithProductImages(string type)
   {
      Report report = CreateDefault(type);
      // The object names come from CreateDefault. Renaming ItemRows, ItemN or Heading1 there
      // breaks these lookups.
      var band = (DataBand)report.FindObject("ItemRows")!;
      band.Height = 24 * Mm;
      // The taller image rows are not allowed to split across pages.
      band.CanBreak = false;
      for (int index = 0; index < 7; index++)
      {
         ((TextObject)report.FindObject("Item" + index)!).Height = band.Height;
      }
      // Shift the item name right so the product image gets its own 24 mm column.
      foreach (string name in new[] { "Item1", "Heading1" })
      {
         var nameColumn = (TextObject)report.FindObject(name)!;
         // The name column now starts after the 10 mm # column plus the 24 mm image column. Its
         // width drops from 68 to 44 mm, so the total width stays at 190 mm.
         nameColumn.Left = (10 + 24) * Mm;
         nameColumn.Width = 44 * Mm;
      }
      var imageHeading = (ReportComponentBase)Text(band.Header!, "ProductImageHeading", "Image",
         10, 0, 24, 9, 9, true, HorzAlign.Center);
      imageHeading.Border.Lines = BorderLines.Top | BorderLines.Bottom;
      imageHeading.Border.Color = RuleColor;
      imageHeading.FillColor = HeaderColor;
      var imageCell = (ReportComponentBase)Text(band, "ProductImageCell", "", 10, 0, 24, 24, 10);
      imageCell.Border.Lines = BorderLines.Bottom;
      imageCell.Border.Color = RuleColor;
      imageCell.GrowToBottom = true;
      ReportComponentCollection objects = band.Objects;
      var picture = new PictureObject { Name = "ProductImage" };
      // The 20 mm picture sits inside the 24 mm image cell with a 2 mm inset on each side.
      picture.Bounds = new System.Drawing.RectangleF(12 * Mm, 2 * Mm, 20 * Mm, 20 * Mm);
      picture.DataColumn = (type == "SALE" ? "SaleLineItem" : "QuoteLineItem") + ".productImage";
      picture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
      objects.Add(picture);
      return report;
   }
   private static TextObject Text(BandBase band, string name, string text,
      float x, float y, float width, float height, float size = 10, bool bold = false,
      HorzAlign align = HorzAlign.Left)
   {
      var value = new TextObject { Name = name, Text = text, Bounds = new System.Drawing.RectangleF(x * Mm, y * Mm, width * Mm, height * Mm),
         Font = new System.Drawing.Font("Arial", size, bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
         HorzAlign = align, VertAlign = VertAlign.Center };
      band.Objects.Add(value);
      return value;
   }

   private static void Rule(BandBase band, string name, float x, float y, float width)
   {
      // A rule is an empty 0.5 mm text object whose top border draws the line.
      var rule = (ReportComponentBase)Text(band, name, "", x, y, width, 0.5f);
      rule.Border.Lines = BorderLines.Top;
      rule.Border.Color = RuleColor;
   }

   private static void SetNumberFormat(TextObject value)
   {
      // The format is invariant (dot decimal separator, no grouping), so totals print the same on
      // every machine locale.
      value.Format = new NumberFormat { DecimalDigits = 2, UseLocale = false, DecimalSeparator = ".", GroupSeparator = "" };
   }

   private static void SummaryRow(BandBase band, string label, string expression, float top, bool bold = false)
   {
      // Object names come from the label with its spaces removed, for example "Amount due" gives
      // AmountDueLabel/AmountDueValue. Labels must therefore stay unique within a band.
      string prefix = label.Replace(" ", "");
      // Bold rows are 9 mm high and normal rows 7 mm, which matches the 7 mm steps between the
      // tops of the summary rows.
      var left = Text(band, prefix + "Label", label, 115, top, 45, bold ? 9 : 7, 10, bold);
      var value = Text(band, prefix + "Value", expression, 160, top, 30, bold ? 9 : 7, bold ? 12 : 10, bold, HorzAlign.Right);
      if (bold) { left.FillColor = value.FillColor = HeaderColor; }
      SetNumberFormat(value);
   }
}
