using System.Globalization;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>The barcode object's texts, in Chinese or English after the thread's UI culture.</summary>
internal static class ZxingUi
{
    internal static string Text(string chinese, string english) =>
        CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? chinese : english;
}

public enum ZxingBarcodeType
{
    Code128,
    EAN13
}

public enum ZxingHorizontalAlignment
{
    Left,
    Center,
    Right
}

public enum ZxingModuleWidthMode
{
    Auto,
    Fixed
}

public enum ZxingRotation
{
    Rotate0,
    Rotate90,
    Rotate180,
    Rotate270
}
