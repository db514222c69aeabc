// Stand-in for FastReport's value formats (not FastReport's code), written from the sidecar's calls.
using System.Globalization;

namespace FastReport.Format;

public abstract class FormatBase
{
    public abstract string FormatValue(object value);

    /// <summary>A value without a format: empty for null, else its text in the current culture.</summary>
    internal static string General(object value) => value is null ? "" : Convert.ToString(value, CultureInfo.CurrentCulture);
}

public class NumberFormat : FormatBase
{
    public bool UseLocale { get; set; } = true;
    public int DecimalDigits { get; set; } = 2;
    public string DecimalSeparator { get; set; } = ".";
    public string GroupSeparator { get; set; } = ",";

    /// <summary>Numbers get DecimalDigits places and the separators; other values print as they are.</summary>
    public override string FormatValue(object value)
    {
        if (value is not (decimal or double or float or int or long or short or byte)) return General(value);
        var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        if (!UseLocale)
        {
            format.NumberDecimalSeparator = DecimalSeparator;
            format.NumberGroupSeparator = GroupSeparator;
        }
        return ((IFormattable)value).ToString("N" + DecimalDigits.ToString(CultureInfo.InvariantCulture), format);
    }
}
