// Stand-in for FastReport's object model (not FastReport's code): the base classes, written from
// the sidecar's calls. Sizes are in report units of 1/96 inch, as Units.Millimeters implies.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using FastReport.Utils;

namespace FastReport;

public abstract class Base : IDisposable
{
    public string Name { get; set; } = "";

    [Browsable(false)]
    public string BaseName { get; set; } = "";

    [Browsable(false)]
    public Base Parent { get; internal set; }

    [Browsable(false)]
    public Report Report => this as Report ?? Parent?.Report;

    [Browsable(false)]
    public bool IsDesigning => Report?.IsDesigning == true;

    /// <summary>Every object below this one, depth first.</summary>
    [Browsable(false)]
    public ObjectCollection AllObjects
    {
        get
        {
            var all = new ObjectCollection();
            void Collect(Base parent)
            {
                foreach (var child in parent.ChildObjects)
                {
                    all.Add(child);
                    Collect(child);
                }
            }
            Collect(this);
            return all;
        }
    }

    internal virtual IEnumerable<Base> ChildObjects => Enumerable.Empty<Base>();

    internal virtual void AddChild(Base child) =>
        throw new InvalidDataException($"{GetType().Name} cannot hold a {child.GetType().Name}.");

    /// <summary>The report expressions this object evaluates, without their brackets.</summary>
    public virtual string[] GetExpressions() => new string[0];

    /// <summary>Copies the engine's own properties; derived classes copy theirs after it.</summary>
    public virtual void Assign(Base source) => ReportSerializer.CopyProperties(source, this);

    /// <summary>Writes the engine's own properties; derived classes write theirs after it.</summary>
    public virtual void Serialize(FRWriter writer) => writer.WriteProperties(this);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        foreach (var child in ChildObjects.ToList()) child.Dispose();
    }
}

public class ObjectCollection : List<Base>
{
}

/// <summary>A collection that makes its owner the parent of each object added.</summary>
public class FRCollection<T>(Base owner) : Collection<T> where T : Base
{
    protected override void InsertItem(int index, T item)
    {
        item.Parent = owner;
        base.InsertItem(index, item);
    }
}

[Flags]
public enum BorderLines
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8,
    All = 15
}

public enum HorzAlign
{
    Left,
    Center,
    Right,
    Justify
}

public enum VertAlign
{
    Top,
    Center,
    Bottom
}

[Flags]
public enum PrintOn
{
    FirstPage = 1,
    LastPage = 2,
    OddPages = 4,
    EvenPages = 8
}

public class Border
{
    public BorderLines Lines { get; set; }
    public Color Color { get; set; } = Color.Black;
    public float Width { get; set; } = 1;

    internal void Draw(FRPaintEventArgs e, RectangleF rect)
    {
        if (Lines == BorderLines.None) return;
        var pen = e.Cache.GetPen(Color, Width * e.ScaleX);
        if (Lines.HasFlag(BorderLines.Left)) e.Graphics.DrawLine(pen, rect.Left, rect.Top, rect.Left, rect.Bottom);
        if (Lines.HasFlag(BorderLines.Right)) e.Graphics.DrawLine(pen, rect.Right, rect.Top, rect.Right, rect.Bottom);
        if (Lines.HasFlag(BorderLines.Top)) e.Graphics.DrawLine(pen, rect.Left, rect.Top, rect.Right, rect.Top);
        if (Lines.HasFlag(BorderLines.Bottom)) e.Graphics.DrawLine(pen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
    }
}

public class ReportComponentBase : Base
{
    public float Left { get; set; }
    public float Top { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public Color FillColor { get; set; } = Color.Transparent;
    public Border Border { get; set; } = new();
    public bool CanGrow { get; set; }
    public bool GrowToBottom { get; set; }
    public string EvenStyle { get; set; } = "";
    public PrintOn PrintOn { get; set; } = PrintOn.FirstPage | PrintOn.LastPage | PrintOn.OddPages | PrintOn.EvenPages;

    [Browsable(false)]
    public RectangleF Bounds
    {
        get => new(Left, Top, Width, Height);
        set
        {
            Left = value.Left;
            Top = value.Top;
            Width = value.Width;
            Height = value.Height;
        }
    }

    /// <summary>Position on the page, page margins included.</summary>
    [Browsable(false)]
    public float AbsLeft => Left + Parent switch
    {
        ReportComponentBase component => component.AbsLeft,
        ReportPage page => page.LeftMargin * Units.Millimeters,
        _ => 0
    };

    [Browsable(false)]
    public float AbsTop => Top + Parent switch
    {
        ReportComponentBase component => component.AbsTop,
        ReportPage page => page.TopMargin * Units.Millimeters,
        _ => 0
    };

    protected bool FlagUseFill { get; set; } = true;
    protected bool FlagUseBorder { get; set; } = true;

    /// <summary>Runs while the data sources stand on the row being printed.</summary>
    public virtual void GetData()
    {
    }

    /// <summary>The object's rectangle in the coordinates of the Graphics being drawn on.</summary>
    protected RectangleF DrawRect(FRPaintEventArgs e) =>
        new(AbsLeft * e.ScaleX, AbsTop * e.ScaleY, Width * e.ScaleX, Height * e.ScaleY);

    public virtual void Draw(FRPaintEventArgs e)
    {
        var rect = DrawRect(e);
        if (FlagUseFill && FillColor.A > 0) e.Graphics.FillRectangle(e.Cache.GetBrush(FillColor), rect);
        if (FlagUseBorder) Border.Draw(e, rect);
    }

    /// <summary>Outlines the object on the design surface.</summary>
    public void DrawMarkers(FRPaintEventArgs e)
    {
        using var pen = new Pen(Color.Gray) { DashStyle = DashStyle.Dot };
        var rect = DrawRect(e);
        e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
    }
}
