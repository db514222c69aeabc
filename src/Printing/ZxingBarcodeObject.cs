/*
 * Places a linear barcode, Code 128 or EAN-13, on a FastReport page and renders it as a bitmap
 * sized in whole printer dots. GetData evaluates Expression or falls back to Text, records that
 * value with the resolution from ZxingBarcodeRuntime, and runs Layout once to validate it. Draw
 * then calls Render, which repeats Layout, paints bars and optional text in an unrotated frame,
 * rotates the raster and scales it back into page units. Before GetData runs, Draw shows Text at a
 * freshly queried resolution. The prepared value, flag and DPI travel with the object through
 * Assign and preview serialization.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using FastReport;
using FastReport.Utils;
using ZXing;
using ZXing.OneD;

namespace NorraDex.Client.Sidecar.Printing;

public sealed class ZxingBarcodeObject : ReportComponentBase
{
    /// <summary>
    /// False until GetData runs or the Prepared property sets it; while false, Draw renders the
    /// design-time Text at a newly queried resolution instead of PreparedText and the stored
    /// resolution.
    /// </summary>
    private bool prepared;

    /// <summary>Gets or sets the expression; for example, [Product.barcodeOrSku].</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Expression")]
    [Description("For example [Product.barcodeOrSku]. Leave empty to use the fixed text.")]
    [DefaultValue("")]
    [Editor(typeof(FastReport.TypeEditors.ExpressionEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public string Expression { get; set; } = "";

    /// <summary>Gets or sets the text used when no expression is specified.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Fixed text")]
    [Description("Used without an expression, and as the sample on the design canvas.")]
    [DefaultValue("1234567890123")]
    public string Text { get; set; } = "1234567890123";

    /// <summary>Gets or sets the linear barcode format.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Barcode type")]
    [DefaultValue(ZxingBarcodeType.Code128)]
    public ZxingBarcodeType BarcodeType { get; set; }

    /// <summary>Gets or sets the alignment within the enlarged object.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Horizontal alignment")]
    [Description("Align within the object while retaining both quiet zones.")]
    [DefaultValue(ZxingHorizontalAlignment.Center)]
    public ZxingHorizontalAlignment HorizontalAlignment { get; set; } = ZxingHorizontalAlignment.Center;

    /// <summary>Gets or sets how the module width is calculated.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Module width mode")]
    [Description("Auto selects the largest whole-dot module that fits. Fixed uses the specified dot count.")]
    [DefaultValue(ZxingModuleWidthMode.Auto)]
    public ZxingModuleWidthMode ModuleWidthMode { get; set; }

    /// <summary>Gets or sets the fixed narrow module width in printer dots.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Fixed module width (dots)")]
    [Description("Narrowest bar and space in Fixed mode, for example 1 or 2 printer dots.")]
    [DefaultValue(1)]
    public int ModuleWidthDots { get; set; } = 1;

    /// <summary>Gets or sets whether the human-readable text is shown below bars.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Show text")]
    [Description("Text is included in the object height. Turn off to use the full height for bars.")]
    [DefaultValue(true)]
    public bool ShowText { get; set; } = true;

    /// <summary>Returns the dot resolution used for preview.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Preview resolution")]
    [Description("Uses the selected printer. Without an available printer, preview estimates at 203 dpi. Printing reads the actual DPI again.")]
    public string PreviewResolution
    {
        get
        {
            // Queried on every read rather than cached, giving text such as "203 × 203 dpi
            // (estimated)".
            var value = ZxingBarcodeRuntime.GetResolution(Report);
            return $"{value.X:0} × {value.Y:0} dpi{(value.Estimated ? " (estimated)" : "")}";
        }
    }

    private Font font = new("Arial", 7);

    /// <summary>Gets or sets the text font.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Text font")]
    [DefaultValue(typeof(Font), "Arial, 7pt")]
    public Font TextFont
    {
        get => font;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Skipping the current instance avoids disposing a font the caller still holds.
            if (ReferenceEquals(font, value)) return;
            // The object keeps its own clone and disposes the previous one, so it owns exactly one
            // font, which Dispose releases, while callers keep the font they passed in.
            var copy = (Font)value.Clone();
            font.Dispose();
            font = copy;
        }
    }

    /// <summary>Gets or sets the gap between bars and text in millimetres.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Text gap (mm)")]
    [DefaultValue(0.3f)]
    public float TextGapMm { get; set; } = 0.3f;

    /// <summary>Gets or sets the final right-angle rotation.</summary>
    [Category("NorraDex Barcode")]
    [DisplayName("Rotation")]
    [DefaultValue(ZxingRotation.Rotate0)]
    public ZxingRotation Rotation { get; set; }

    /// <summary>
    /// Holds the value GetData evaluated; Serialize writes it only for preview, and it is hidden
    /// from the designer grid.
    /// </summary>
    [Browsable(false)]
    [DefaultValue("")]
    public string PreparedText { get; set; } = "";

    [Browsable(false)]
    [DefaultValue(false)]
    public bool Prepared
    {
        get => prepared;
        set => prepared = value;
    }

    /// <summary>
    /// Each setter rebuilds the resolution with a with-expression, so setting X keeps Y and vice
    /// versa; together they restore the stored DPI from the PreparedDpiX and PreparedDpiY values
    /// Serialize writes for preview.
    /// </summary>
    [Browsable(false)]
    [DefaultValue(203f)]
    public float PreparedDpiX { get => resolution.X; set => resolution = resolution with { X = value }; }

    [Browsable(false)]
    [DefaultValue(203f)]
    public float PreparedDpiY { get => resolution.Y; set => resolution = resolution with { Y = value }; }

    private ZxingBarcodeRuntime.Resolution resolution = ZxingBarcodeRuntime.PreviewResolution;

    public ZxingBarcodeObject()
    {
        BaseName = "NORRADEXBarcode";
        // Layout later converts these report units to dots as units × dpi / 96.
        Width = 26 * Units.Millimeters;
        Height = 8 * Units.Millimeters;
        FlagUseFill = false;
        FlagUseBorder = false;
    }

    public override string[] GetExpressions()
    {
        // A blank Expression contributes nothing; otherwise the bracket-stripped form is returned,
        // the same text GetData passes to Report.Calc.
        var expressions = string.IsNullOrWhiteSpace(Expression)
            ? []
            : new[] { ExpressionBody() };
        return base.GetExpressions().Concat(expressions).ToArray();
    }

    private string ExpressionBody()
    {
        var value = Expression.Trim();
        // Strips one outer pair of brackets, when they enclose the whole expression, so Report.Calc
        // gets the bare expression, for example "[Product.barcodeOrSku]" becomes
        // "Product.barcodeOrSku"; "[A.b] + [C.d]" is handed on whole.
        var depth = 0;
        // The last character is excluded, so only a bracket closing before the end can bring depth
        // back to zero; reaching zero there means the first '[' does not span the whole value,
        // which is then returned unchanged.
        for (var i = 0; i < value.Length - 1; i++)
            if (value[i] == '[') depth++;
            else if (value[i] == ']' && --depth == 0) return value;
        return value.StartsWith('[') && value.EndsWith(']') ? value[1..^1] : value;
    }

    public override void GetData()
    {
        base.GetData();
        // Evaluated values are converted with the invariant culture, so a decimal number, for
        // example, keeps a period separator on any machine culture.
        PreparedText = string.IsNullOrWhiteSpace(Expression)
            ? Text
            : Convert.ToString(Report.Calc(ExpressionBody()), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        prepared = true;
        // Draw reuses this resolution for the prepared object instead of querying it again.
        resolution = ZxingBarcodeRuntime.GetResolution(Report);
        // The returned layout is discarded; the call only makes invalid settings or content throw
        // during preparation rather than while drawing. An empty value skips both validation and
        // drawing.
        if (!string.IsNullOrEmpty(PreparedText)) Layout(PreparedText, resolution);
    }

    private void DrawDesign(FRPaintEventArgs e)
    {
        if (IsDesigning) DrawMarkers(e);
    }

    public override void Draw(FRPaintEventArgs e)
    {
        base.Draw(e);
        var value = prepared ? PreparedText : Text;
        if (!string.IsNullOrEmpty(value))
        {
            var dpi = prepared ? resolution : ZxingBarcodeRuntime.GetResolution(Report);
            using var bitmap = Render(value, dpi);
            var graphics = e.Graphics;
            var state = graphics.Save();
            // Nearest-neighbour keeps every module a whole run of dots instead of blurring its edges.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Paired with nearest-neighbour sampling to avoid a half-pixel shift of the scaled dot
            // raster.
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            var x = AbsLeft * e.ScaleX;
            var y = AbsTop * e.ScaleY;
            // When ZxingBarcodeRuntime.TidiesNativePage reports true, the origin is rounded to
            // whole units so the raster starts on a whole pixel.
            if (ZxingBarcodeRuntime.TidiesNativePage(Report))
            {
                x = (float)Math.Round(x);
                y = (float)Math.Round(y);
            }
            // Dots are converted back to report units at 96 per inch and then scaled: a 211-dot
            // width at 203 dpi draws as 211 × 96 / 203 ≈ 99.8 units times ScaleX, slightly under
            // an object 100 units wide because Layout floors.
            graphics.DrawImage(bitmap, x, y, bitmap.Width * 96f / dpi.X * e.ScaleX, bitmap.Height * 96f / dpi.Y * e.ScaleY);
            // Restoring the saved state keeps the interpolation and offset changes from affecting
            // later drawing.
            graphics.Restore(state);
        }
        DrawDesign(e);
    }

    /// <summary>
    /// Works in an unrotated frame: for 90° and 270° the dot width and height and the two DPI
    /// values are swapped, so bars always run across orientedWidth with text below them, and Render
    /// rotates the result afterwards. Every failure is raised as InvalidOperationException through
    /// Error.
    /// </summary>
    internal BarcodeLayout Layout(string value, ZxingBarcodeRuntime.Resolution dpi)
    {
        // These guards catch a value that serialization or future code has left outside its enum.
        if (!Enum.IsDefined(BarcodeType) || !Enum.IsDefined(Rotation)
            || !Enum.IsDefined(ModuleWidthMode) || !Enum.IsDefined(HorizontalAlignment))
            throw Error(
                "条码设置无效。",
                "Invalid barcode settings.");
        if (!float.IsFinite(Width) || !float.IsFinite(Height)
            || Width <= 0 || Height <= 0
            || !float.IsFinite(TextGapMm) || TextGapMm < 0
            || ModuleWidthDots < 1)
            throw Error(
                "请设置有效的宽高、条宽和文字间距。",
                "Set valid dimensions, module width and text gap.");

        // Floor, not round to nearest, so the object's edges lie on exact dot boundaries.
        var width = (int)Math.Floor(Width * dpi.X / 96 + 0.0001);
        // Both dimensions add 0.0001 before flooring so a product a hair below a whole number
        // through float error, such as 202.99999, still yields 203; 100 units at 203 dpi give
        // floor(211.46) = 211 dots.
        var height = (int)Math.Floor(Height * dpi.Y / 96 + 0.0001);
        // The product is taken as long so large sizes cannot overflow int before the
        // 16,000,000-dot cap is checked.
        if (width < 1 || height < 1 || (long)width * height > 16_000_000)
            throw Error(
                "条码区域尺寸无效或过大。",
                "The barcode area is invalid or too large.");

        var rotated = Rotation is ZxingRotation.Rotate90 or ZxingRotation.Rotate270;
        var orientedWidth = rotated ? height : width;
        var orientedHeight = rotated ? width : height;
        var dpiX = rotated ? dpi.Y : dpi.X;
        var dpiY = rotated ? dpi.X : dpi.Y;

        // Code 128 uses a fixed 10-module quiet zone on each side. EAN-13 uses 11 left and 7 right.
        var left = BarcodeType == ZxingBarcodeType.EAN13 ? 11 : 10;
        var right = BarcodeType == ZxingBarcodeType.EAN13 ? 7 : 10;
        bool[] symbol;
        try
        {
            if (BarcodeType == ZxingBarcodeType.EAN13)
            {
                // EAN-13 input must be exactly 13 ASCII digits; any ArgumentException from this
                // check or from either writer is caught below and rethrown with the object's name.
                if (value.Length != 13 || value.Any(c => c is < '0' or > '9'))
                    throw new ArgumentException(ZxingUi.Text("EAN13 需要包含校验位的 13 位数字。", "EAN13 requires 13 digits including the check digit."));
                symbol = new EAN13Writer().encode(value);
            }
            else
            {
                symbol = new Code128Writer().encode(value, new Dictionary<EncodeHintType, object> { [EncodeHintType.CODE128_COMPACT] = true });
            }
        }
        catch (ArgumentException error)
        {
            throw Error(
                "条码内容无效：" + error.Message,
                "Invalid barcode content: " + error.Message);
        }

        var quietModules = left + right;
        var totalModules = symbol.Length + quietModules;
        // Auto takes the largest whole-dot module that fits: 211 dots over 90 symbol modules plus
        // 20 quiet modules gives 211 / 110 = 1 dot, while 220 dots would give 2.
        var moduleDots = ModuleWidthMode == ZxingModuleWidthMode.Auto
            ? orientedWidth / totalModules
            : ModuleWidthDots;
        // Auto yields 0 when even one dot per module is too wide; Fixed mode can exceed the width,
        // so the long product is compared against it.
        if (moduleDots < 1 || (long)totalModules * moduleDots > orientedWidth)
            throw Error(
                "条码放不下，请增大宽度或减小固定条宽。",
                "Barcode does not fit. Increase width or reduce the fixed module width.");

        // Bars and text form one group as wide as the wider of the two, so longer text is not clipped.
        var symbolWidth = totalModules * moduleDots;
        int textHeight = 0, textWidth = 0, textGap = 0;
        if (ShowText)
        {
            // Text is measured on a 1×1 bitmap carrying the oriented DPI, so sizes come out in the
            // same dots the bars use.
            using var bitmap = new Bitmap(1, 1);
            bitmap.SetResolution(dpiX, dpiY);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            using var measure = TextFormat();
            var measured = graphics.MeasureString(value, TextFont, int.MaxValue, measure);
            textWidth = (int)Math.Ceiling(measured.Width);
            // Taking the larger of the measured height and the font's line height reserves a full
            // line even for short strings.
            textHeight = (int)Math.Ceiling(Math.Max(measured.Height, TextFont.GetHeight(dpiY)));
            // For example 0.3 mm at 203 dpi gives 0.3 × 203 / 25.4 ≈ 2.4, rounded up to 3 dots.
            // With ShowText off all three stay 0 and the bars take the full height.
            textGap = (int)Math.Ceiling(TextGapMm * dpiY / 25.4);
        }

        // Text wider than the frame is rejected even though bars and text share a group that would
        // otherwise grow to fit it.
        if (textWidth > orientedWidth)
            throw Error(
                "下方文字放不下，请减小字体或增大宽度。",
                "Text does not fit. Reduce the font size or increase width.");
        var barHeight = orientedHeight - textHeight - textGap;
        if (barHeight < 1)
            throw Error(
                "条码高度不足，请增大高度、减小字体或关闭下方文字。",
                "Not enough barcode height. Increase height, reduce the font size or hide text.");

        // Center uses integer division, so an odd leftover dot ends up on the right.
        var groupWidth = Math.Max(symbolWidth, textWidth);
        var groupLeft = HorizontalAlignment switch
        {
            ZxingHorizontalAlignment.Left => 0,
            ZxingHorizontalAlignment.Right => orientedWidth - groupWidth,
            _ => (orientedWidth - groupWidth) / 2
        };
        // SymbolLeft centres the bars within the group: when the text is 40 dots wider than the
        // bars, they start 20 dots in from GroupLeft.
        return new BarcodeLayout(
            orientedWidth, orientedHeight, symbol, moduleDots, left,
            symbolWidth, groupLeft + (groupWidth - symbolWidth) / 2,
            barHeight, textHeight, textGap,
            groupLeft, groupWidth, dpiX, dpiY);
    }

    /// <summary>
    /// The caller owns the returned bitmap; it is disposed here only if drawing or rotation throws.
    /// </summary>
    internal Bitmap Render(string value, ZxingBarcodeRuntime.Resolution dpi)
    {
        var layout = Layout(value, dpi);
        var bitmap = new Bitmap(layout.Width, layout.Height, PixelFormat.Format24bppRgb);
        try
        {
            // Correct DPI metadata makes Bitmap measure the same exact whole-dot size without scaling the module map.
            bitmap.SetResolution(layout.DpiX, layout.DpiY);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                // Bars remain whole-dot rectangles and text is drawn without antialiasing.
                graphics.SmoothingMode = SmoothingMode.None;
                graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                // Bars start after the left quiet zone: with 2-dot modules on Code 128, the first
                // module sits 10 × 2 = 20 dots past SymbolLeft.
                var x = layout.SymbolLeft + layout.QuietLeft * layout.ModuleDots;
                for (var index = 0; index < layout.Modules.Length;)
                {
                    if (!layout.Modules[index]) { index++; continue; }
                    var start = index;
                    // Merge adjacent dark modules rather than emitting one draw call per module.
                    while (index < layout.Modules.Length && layout.Modules[index]) index++;
                    // A run of dark, dark, light, dark yields one rectangle 2 × ModuleDots wide at
                    // start 0 and another 1 × ModuleDots wide at start 3, each spanning the full
                    // bar height.
                    graphics.FillRectangle(
                        Brushes.Black,
                        x + start * layout.ModuleDots,
                        0, (index - start) * layout.ModuleDots, layout.BarHeight);
                }
                if (ShowText)
                {
                    using var format = TextFormat();
                    // Text is centred in a rectangle covering the whole group width, TextGap dots
                    // below the bars.
                    format.Alignment = StringAlignment.Center;
                    graphics.DrawString(value, TextFont, Brushes.Black,
                        new RectangleF(layout.GroupLeft, layout.BarHeight + layout.TextGap,
                            layout.GroupWidth, layout.TextHeight),
                        format);
                }
            }

            // Rotate the already-snapped raster exactly once to preserve its module map.
            var rotateFlip = Rotation switch
            {
                ZxingRotation.Rotate90 => RotateFlipType.Rotate90FlipNone,
                ZxingRotation.Rotate180 => RotateFlipType.Rotate180FlipNone,
                ZxingRotation.Rotate270 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone
            };
            bitmap.RotateFlip(rotateFlip);
            // Layout may have swapped the DPI values for 90° and 270°, so the metadata is reset to
            // the page's X and Y once the raster has its final orientation.
            bitmap.SetResolution(dpi.X, dpi.Y);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Measurements in dots in the unrotated frame: Width and Height size the bitmap, SymbolLeft
    /// and SymbolWidth bound the symbol including both quiet zones, and GroupLeft and GroupWidth
    /// bound bars plus text.
    /// </summary>
    internal sealed record BarcodeLayout(
        int Width,
        int Height,
        bool[] Modules,
        int ModuleDots,
        int QuietLeft,
        int SymbolWidth,
        int SymbolLeft,
        int BarHeight,
        int TextHeight,
        int TextGap,
        int GroupLeft,
        int GroupWidth,
        float DpiX,
        float DpiY);

    /// <summary>
    /// Layout and Render both build their format here, so measured and drawn text use the same
    /// flags; NoWrap keeps the value on one line and trailing spaces count toward its width.
    /// </summary>
    private static StringFormat TextFormat() =>
        new(StringFormat.GenericTypographic)
        {
            // GenericTypographic does not apply DrawString's default leading, so exact bitmap height is stable.
            FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces,
            Trimming = StringTrimming.None
        };

    /// <summary>
    /// Passes both message texts to ZxingUi.Text and prefixes the object's Name so the failing
    /// object can be identified.
    /// </summary>
    private InvalidOperationException Error(string chinese, string english) =>
        new(Name + ": " + ZxingUi.Text(chinese, english));

    /// <summary>
    /// TextFont goes through its setter, so this object gets its own clone rather than sharing the
    /// source's font; prepared state and resolution are copied too, so the copy draws the same
    /// prepared value.
    /// </summary>
    public override void Assign(Base source)
    {
        base.Assign(source);
        if (source is not ZxingBarcodeObject barcode) return;
        Expression = barcode.Expression;
        Text = barcode.Text;
        BarcodeType = barcode.BarcodeType;
        HorizontalAlignment = barcode.HorizontalAlignment;
        ModuleWidthMode = barcode.ModuleWidthMode;
        ModuleWidthDots = barcode.ModuleWidthDots;
        ShowText = barcode.ShowText;
        TextFont = barcode.TextFont;
        TextGapMm = barcode.TextGapMm;
        Rotation = barcode.Rotation;
        PreparedText = barcode.PreparedText;
        prepared = barcode.prepared;
        resolution = barcode.resolution;
    }

    /// <summary>
    /// Enums are written by name. Prepared state is written only when serializing to preview, so
    /// saved report templates carry design settings alone.
    /// </summary>
    public override void Serialize(FRWriter writer)
    {
        base.Serialize(writer);
        writer.WriteStr("Expression", Expression);
        writer.WriteStr("Text", Text);
        writer.WriteStr("BarcodeType", BarcodeType.ToString());
        writer.WriteStr("HorizontalAlignment", HorizontalAlignment.ToString());
        writer.WriteStr("ModuleWidthMode", ModuleWidthMode.ToString());
        writer.WriteInt("ModuleWidthDots", ModuleWidthDots);
        writer.WriteBool("ShowText", ShowText);
        writer.WriteValue("TextFont", TextFont);
        writer.WriteFloat("TextGapMm", TextGapMm);
        writer.WriteStr("Rotation", Rotation.ToString());
        if (writer.SerializeTo == SerializeTo.Preview)
        {
            writer.WriteBool("Prepared", prepared);
            writer.WriteStr("PreparedText", PreparedText);
            writer.WriteFloat("PreparedDpiX", resolution.X);
            writer.WriteFloat("PreparedDpiY", resolution.Y);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the font clone this object owns, only when disposing from code.
        if (disposing) font.Dispose();
        base.Dispose(disposing);
    }
}
