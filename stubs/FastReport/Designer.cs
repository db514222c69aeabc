// Stand-in for FastReport's report designer (not FastReport's code): a plain window that shows the
// report's pages, bands and objects and its data sources, with Save (Ctrl+S), which writes the
// report to its file, and Close (Esc).
using System.Drawing;
using System.Windows.Forms;

namespace FastReport;

internal sealed class DesignerForm : Form
{
    private readonly Report report;

    internal DesignerForm(Report report)
    {
        this.report = report;
        Text = "Report Designer - " + Path.GetFileName(report.FileName);
        Size = new Size(640, 480);
        KeyPreview = true;

        var tree = new TreeView { Dock = DockStyle.Fill };
        foreach (var page in report.Pages) tree.Nodes.Add(Node(page));
        var data = tree.Nodes.Add("Data");
        foreach (var source in report.Dictionary.DataSources)
        {
            var node = data.Nodes.Add(source.Name);
            foreach (var column in source.Columns) node.Nodes.Add(column.Name + ": " + column.DataType.Name);
        }
        tree.ExpandAll();

        var save = new Button { Text = "Save" };
        save.Click += (_, _) => Save();
        var close = new Button { Text = "Close" };
        close.Click += (_, _) => Close();
        var commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        commands.Controls.AddRange([save, close]);
        Controls.Add(tree);
        Controls.Add(commands);
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.S) Save();
            else if (e.KeyCode == Keys.Escape) Close();
        };
    }

    private static TreeNode Node(Base obj)
    {
        var node = new TreeNode(obj.GetType().Name + " " + obj.Name + (obj is TextObject text ? ": " + text.Text : ""));
        foreach (var child in obj.ChildObjects) node.Nodes.Add(Node(child));
        return node;
    }

    private void Save() => report.Save(report.FileName);
}
