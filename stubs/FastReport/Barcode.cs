// Stand-in for FastReport's barcode object (not FastReport's code), written from the sidecar's
// calls. It holds its settings and its data column; this stand-in draws no bars for it.
namespace FastReport.Barcode;

public abstract class BarcodeBase
{
}

public class Barcode128 : BarcodeBase
{
}

public class BarcodeObject : ReportComponentBase
{
    public BarcodeBase Barcode { get; set; } = new Barcode128();

    /// <summary>A Table.column whose value the barcode encodes.</summary>
    public string DataColumn { get; set; } = "";

    public bool ShowText { get; set; } = true;

    public override string[] GetExpressions() =>
        string.IsNullOrEmpty(DataColumn) ? base.GetExpressions() : base.GetExpressions().Append(DataColumn).ToArray();
}
