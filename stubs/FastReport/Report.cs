// Stand-in for FastReport's Report (not FastReport's code), written from the sidecar's calls: the
// template's pages and data sources, .frx load and save, preparation, printing, export and the
// designer window.
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;
using FastReport.Utils;

namespace FastReport;

public enum Language
{
    CSharp,
    Vb
}

public enum ReportOperation
{
    None,
    Running,
    Printing
}

public enum PrintMode
{
    Default
}

public enum PageRange
{
    All
}

public enum PrintPages
{
    All
}

public class PrintSettings
{
    /// <summary>The printer's name; empty means the default printer.</summary>
    public string Printer { get; set; } = "";
    public bool ShowDialog { get; set; } = true;
    public int Copies { get; set; } = 1;
    public bool Collate { get; set; } = true;
    public PrintMode PrintMode { get; set; }
    public PageRange PageRange { get; set; }
    public PrintPages PrintPages { get; set; }
    public bool Reverse { get; set; }
    public string[] CopyNames { get; set; }
    public bool PrintToFile { get; set; }
    public string PrintToFileName { get; set; } = "";
    public Duplex Duplex { get; set; } = Duplex.Default;
    public int PaperSource { get; set; } = (int)PaperSourceKind.AutomaticFeed;
}

public class ReportInfo
{
    public string Name { get; set; } = "";
}

/// <summary>The data sources a report knows, and its database connections (none here).</summary>
public class Dictionary
{
    internal List<DataSourceBase> DataSources { get; } = [];

    public List<object> Connections { get; } = [];
}

public class Report : Base
{
    private static readonly Regex ColumnExpression = new(@"^([A-Za-z_][A-Za-z0-9_]*)\.([A-Za-z_][A-Za-z0-9_]*)$");

    public Report()
    {
        Pages = new FRCollection<PageBase>(this);
        PreparedPages = new PreparedPages(this);
    }

    public FRCollection<PageBase> Pages { get; }

    [Browsable(false)]
    public Dictionary Dictionary { get; } = new();

    public PrintSettings PrintSettings { get; } = new();
    public ReportInfo ReportInfo { get; } = new();
    public Language ScriptLanguage { get; set; }
    /// <summary>
    /// The script is only stored in this stub and is never compiled or run, whereas FastReport
    /// compiles ScriptText and calls its event handlers.
    /// </summary>
    public string ScriptText { get; set; } = "";

    /// <summary>Prepares twice, so that [TotalPages#] is known on every page.</summary>
    public bool DoublePass { get; set; }

    [Browsable(false)]
    public string FileName { get; set; } = "";

    [Browsable(false)]
    public bool Aborted { get; private set; }

    [Browsable(false)]
    public new bool IsDesigning { get; private set; }

    [Browsable(false)]
    public PreparedPages PreparedPages { get; }

    [Browsable(false)]
    public GraphicCache GraphicCache { get; } = new();

    [Browsable(false)]
    public ReportOperation Operation { get; private set; }

    /// <summary>Values of the system variables while the engine runs.</summary>
    internal int RowNo { get; set; }
    internal int PageNo { get; set; }
    internal int TotalPages { get; set; }

    internal override IEnumerable<Base> ChildObjects => Pages;

    internal override void AddChild(Base child)
    {
        if (child is PageBase page) Pages.Add(page);
        else base.AddChild(child);
    }

    private void SetOperation(ReportOperation operation) => Operation = operation;

    public DataSourceBase GetDataSource(string alias) =>
        Dictionary.DataSources.FirstOrDefault(source => source.Name == alias);

    /// <summary>
    /// Binds the table to the data source of that name, or adds a new, disabled one whose
    /// columns are the table's.
    /// </summary>
    public void RegisterData(DataTable table, string name)
    {
        if (GetDataSource(name) is TableDataSource existing)
        {
            existing.Table = table;
            return;
        }
        var source = new TableDataSource { Name = name, Table = table };
        source.RefreshTable();
        Dictionary.DataSources.Add(source);
    }

    public Base FindObject(string name) => AllObjects.FirstOrDefault(obj => obj.Name == name);

    /// <summary>Resolves [Row#], [Page#], [TotalPages#], Table.column and the forms of Expression.</summary>
    public object Calc(string expression) =>
        TryCalc(expression, out var value)
            ? value
            : throw new NotSupportedException("This report engine resolves only columns, system variables and its template expressions: " + expression);

    internal bool TryCalc(string expression, out object value)
    {
        if (TryGetVariable(expression, false, out value)) return true;
        try
        {
            value = Expression.Evaluate(this, expression);
            return true;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A system variable or Table.column. Inside an expression (nullAsDefault) a null column value
    /// stands for its type's default, so that a missing date equals DateTime.MinValue.
    /// </summary>
    internal bool TryGetVariable(string name, bool nullAsDefault, out object value)
    {
        var text = name.Trim();
        value = text switch
        {
            "Row#" => RowNo,
            "Page#" => PageNo,
            "TotalPages#" => TotalPages,
            _ => null
        };
        if (value is not null) return true;
        var match = ColumnExpression.Match(text);
        if (!match.Success || GetDataSource(match.Groups[1].Value) is not { } source ||
            !source.TryGetValue(match.Groups[2].Value, out value)) return false;
        if (value is null && nullAsDefault && source.Columns.FindByName(match.Groups[2].Value)?.DataType is { } type)
            value = type == typeof(string) ? "" : type.IsValueType ? Activator.CreateInstance(type) : null;
        return true;
    }

    public bool Prepare()
    {
        Aborted = false;
        SetOperation(ReportOperation.Running);
        try
        {
            PreparedPages.Set(new ReportEngine(this).Run());
        }
        finally
        {
            SetOperation(ReportOperation.None);
        }
        // Nothing in this stub sets Aborted, so Prepare returns true whenever Run returns; in
        // FastReport it returns false when preparation was aborted.
        return !Aborted;
    }

    /// <summary>Prints the prepared pages on PrintSettings.Printer.</summary>
    public void PrintPrepared()
    {
        using var document = new PrintDocument();
        if (!string.IsNullOrEmpty(PrintSettings.Printer)) document.PrinterSettings.PrinterName = PrintSettings.Printer;
        // Of PrintSettings only Printer and Copies reach the print job here; Collate, Duplex,
        // PaperSource and PrintToFile are not read, while FastReport applies them when printing.
        document.PrinterSettings.Copies = (short)PrintSettings.Copies;
        document.DocumentName = string.IsNullOrEmpty(ReportInfo.Name) ? Path.GetFileNameWithoutExtension(FileName) : ReportInfo.Name;
        var index = 0;
        ReportPage page = null;
        document.QueryPageSettings += (_, e) =>
        {
            page = PreparedPages.GetPage(index);
            // Hundredths of an inch.
            e.PageSettings.PaperSize = new PaperSize("Custom", (int)Math.Round(page.PaperWidth / 0.254), (int)Math.Round(page.PaperHeight / 0.254));
            e.PageSettings.Landscape = page.Landscape;
        };
        document.PrintPage += (_, e) =>
        {
            // Points, the unit of Mono's PostScript page: in any other unit it places text apart from
            // the shapes, outside the clip of the text's own rectangle.
            e.Graphics.PageUnit = GraphicsUnit.Point;
            page.Print(new FRPaintEventArgs(e.Graphics, 72f / 96f, 72f / 96f, GraphicCache));
            page.Dispose();
            e.HasMorePages = ++index < PreparedPages.Count;
        };
        SetOperation(ReportOperation.Printing);
        try
        {
            document.Print();
        }
        finally
        {
            SetOperation(ReportOperation.None);
        }
    }

    public void Export(ExportBase export, string fileName) => export.Export(this, fileName);

    public void Save(string fileName)
    {
        using (var stream = File.Create(fileName)) Save(stream);
        FileName = fileName;
    }

    public void Save(Stream stream)
    {
        var root = ReportSerializer.Write(this, SerializeTo.Report);
        root.AddFirst(new XElement("Dictionary", Dictionary.DataSources.Select(source =>
        {
            var element = ReportSerializer.WriteObject(source);
            element.Add(source.Columns.Select(ReportSerializer.WriteObject));
            return element;
        })));
        new XDocument(root).Save(stream);
    }

    public void Load(string fileName)
    {
        using (var stream = File.OpenRead(fileName)) Load(stream);
        FileName = fileName;
    }

    public void Load(Stream stream)
    {
        var root = XDocument.Load(stream).Root;
        if (root?.Name != "Report") throw new InvalidDataException("The file is not a report template.");
        foreach (var page in Pages) page.Dispose();
        Pages.Clear();
        Dictionary.DataSources.Clear();
        foreach (var element in root.Elements("Dictionary").Elements())
        {
            var source = (DataSourceBase)ReportSerializer.ReadObject(element, this);
            foreach (var column in element.Elements()) source.Columns.Add((Column)ReportSerializer.ReadObject(column, this));
            Dictionary.DataSources.Add(source);
        }
        ReportSerializer.ReadProperties(this, root, this);
        foreach (var element in root.Elements().Where(element => element.Name != "Dictionary"))
            AddChild(ReportSerializer.Read(element, this));
    }

    /// <summary>Shows the designer window and returns when it is closed.</summary>
    public void Design()
    {
        IsDesigning = true;
        try
        {
            using var form = new DesignerForm(this);
            Application.Run(form);
        }
        finally
        {
            IsDesigning = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) GraphicCache.Dispose();
        base.Dispose(disposing);
    }
}
