// Stand-in for FastReport's data sources (not FastReport's code), written from the sidecar's calls:
// named sources over registered DataTables, each standing on one current row.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;

namespace FastReport.Data;

public class Column
{
    public string Name { get; set; } = "";
    public Type DataType { get; set; } = typeof(string);
}

public class ColumnCollection : Collection<Column>
{
    public Column FindByName(string name) => this.FirstOrDefault(column => column.Name == name);
}

public abstract class DataSourceBase
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public ColumnCollection Columns { get; } = new();

    /// <summary>The row that expressions read; the engine moves it while a data band prints.</summary>
    internal int CurrentRowNo { get; set; }

    internal abstract int RowCount { get; }

    /// <summary>The column's value on the current row: null for DBNull or when there are no rows.</summary>
    internal abstract bool TryGetValue(string column, out object value);
}

public class TableDataSource : DataSourceBase
{
    [Browsable(false)]
    public DataTable Table { get; set; }

    internal override int RowCount => Table?.Rows.Count ?? 0;

    /// <summary>Makes the columns follow the table's: new ones are added and gone ones dropped.</summary>
    public void RefreshTable()
    {
        if (Table is null) return;
        foreach (var column in Columns.Where(column => !Table.Columns.Contains(column.Name)).ToList())
            Columns.Remove(column);
        foreach (DataColumn column in Table.Columns)
            if (Columns.FindByName(column.ColumnName) is null)
                Columns.Add(new Column { Name = column.ColumnName, DataType = column.DataType });
        CurrentRowNo = 0;
    }

    internal override bool TryGetValue(string column, out object value)
    {
        value = null;
        if (Table is null || !Table.Columns.Contains(column)) return false;
        if (Table.Rows.Count == 0) return true;
        var cell = Table.Rows[Math.Min(CurrentRowNo, Table.Rows.Count - 1)][column];
        value = cell is DBNull ? null : cell;
        return true;
    }
}
