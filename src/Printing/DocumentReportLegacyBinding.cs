/*
 * Extends a report's DataSet with extra tables and columns named as the FastReport report expects,
 * filling them from existing tables. Added tables are renamed copies. Added columns are aliases of
 * existing columns, fixed values, or one value taken from the first row of another table. Each
 * addition happens only when the report defines the matching data source or column, and existing
 * columns are never replaced. A Sale table marks the data as a sale; otherwise it is treated as a
 * quote.
 */
using System.Data;
using System.Linq;
using FastReport;
using FastReport.Data;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Adds compatibility columns and tables to a DataSet so designer templates
/// can use Store/Customer names without changing older Sale names.
/// </summary>
internal static class DocumentReportLegacyBinding
{
   /// <summary>
   /// Reads Location, PrintSummary, Customer, User, the Sale or Quote table and its line items with
   /// null-forgiving lookups, so these must already be in the DataSet.
   /// </summary>
   public static void AddReferencedSources(Report report, DataSet data)
   {
      DataTable location = data.Tables["Location"]!;
      DataTable summary = data.Tables["PrintSummary"]!;
      AddTable("Store", location, table =>
      {
         CopyColumn(table, "phone", "phoneNumber");
         CopyColumn(table, "tradingName", "name");
         foreach (string name in new[] { "registrationNumber", "taxNumber", "email", "website" })
         {
            AddColumn(table, name, typeof(string), _ => "");
         }
         AddColumn(table, "logo", typeof(byte[]), _ => DBNull.Value);
      });
      AddField("Customer", "phone", data.Tables["Customer"]!, "phoneNumber");
      bool sale = data.Tables.Contains("Sale");
      // Sets the prefix for every later name, so a quote's QuoteLine table is built from
      // QuoteLineItem.
      string root = sale ? "Sale" : "Quote";
      DataTable header = data.Tables[root]!;
      AddField(root, "userName", data.Tables["User"]!, "name");
      AddField(root, "subtotal", summary, "subtotal");
      if (sale)
      {
         AddField("Sale", "invoiceNumber", header, "receiptNumber");
         AddField("Sale", "dueDate", header, "saleDate");
         AddField("Sale", "status", summary, "saleStatus");
         AddField("Sale", "reference", summary, "originalReceiptNumber");
         AddField("Sale", "originalInvoiceNumber", summary, "originalReceiptNumber");
         foreach (string field in new[] { "paidAmount", "amountDue", "changeAmount", "paymentStatus",
            "cashbackAmount", "cashbackFeeAmount", "reprintNumber" })
         {
            AddField("Sale", field, summary, field);
         }
         AddTable("Payment", data.Tables["SalePayment"]!, table =>
         {
            CopyColumn(table, "name", "paymentTypeName");
            foreach (DataRow row in table.Rows)
            {
               // Numbers rows from 1 in table order, so the third payment gets sequence 3.
               row["sequence"] = table.Rows.IndexOf(row) + 1;
               // A payment with no tendered amount shows its paid amount instead.
               if (row.IsNull("tenderedAmount"))
               {
                  row["tenderedAmount"] = row["amount"];
               }
            }
         });
         AddTable("Tax", data.Tables["SaleTaxLine"]!, table => CopyColumn(table, "amount", "taxAmount"));
      }
      else if (HasColumn(report, "Quote", "reference"))
      {
         // A quote gets an empty reference only when the report declares Quote.reference.
         AddColumn(header, "reference", typeof(string), _ => "");
      }
      AddTable(root + "Line", data.Tables[root + "LineItem"]!, table =>
      {
         // AddColumn keeps existing columns, so totalAmount is dropped first or it would not
         // become a copy of grossAmount.
         if (table.Columns.Contains("totalAmount"))
         {
            table.Columns.Remove("totalAmount");
         }
         CopyColumn(table, "totalAmount", "grossAmount");
         foreach (DataRow row in table.Rows)
         {
            row["sequence"] = table.Rows.IndexOf(row) + 1;
         }
      });

      void AddTable(string name, DataTable canonical, Action<DataTable> configure)
      {
         // Tables the report does not declare are not added.
         if (report.GetDataSource(name) is null)
         {
            return;
         }
         // The copy keeps the canonical table unchanged.
         DataTable table = canonical.Copy();
         table.TableName = name;
         configure(table);
         data.Tables.Add(table);
      }

      void AddField(string tableName, string alias, DataTable source, string field)
      {
         if (!HasColumn(report, tableName, alias))
         {
            return;
         }
         DataTable target = data.Tables[tableName]!;
         // If the alias is on the source table itself, each row copies its own field. Otherwise
         // every row gets the first source row's value, or DBNull when the source is empty.
         AddColumn(target, alias, source.Columns[field]!.DataType, row =>
            ReferenceEquals(source, target) ? row[field] : source.Rows.Count > 0 ? source.Rows[0][field] : DBNull.Value);
      }
   }

   private static bool HasColumn(Report report, string table, string column)
   {
      DataSourceBase? source = report.GetDataSource(table);
      return source is not null && source.Columns.Cast<Column>().Any(item => item.Name == column);
   }

   private static void CopyColumn(DataTable table, string alias, string source)
   {
      AddColumn(table, alias, table.Columns[source]!.DataType, row => row[source]);
   }

   private static void AddColumn(DataTable table, string name, Type type, Func<DataRow, object> value)
   {
      // Keeping an existing column stops repeated calls from overwriting its data.
      if (table.Columns.Contains(name))
      {
         return;
      }
      table.Columns.Add(name, type);
      foreach (DataRow row in table.Rows)
      {
         row[name] = value(row);
      }
   }
}
