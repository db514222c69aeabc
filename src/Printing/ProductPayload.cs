/*
 * Carries one product's label data and turns a sequence of products into the "Product" DataTable
 * that label reports bind to. BuildProductDataTable declares a fixed set of columns plus one
 * nullable decimal column for each requested price book, named by PriceBookColumnName. It then
 * copies each payload into a row, mapping absent values to DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
/// Product row supplied to label reports.
/// </summary>
internal sealed class ProductPayload
{
    /// <summary>
    /// Name defaults to empty because its column does not allow DBNull. The non-nullable promotion
    /// text properties follow the same rule.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? Sku { get; init; }
    public string? Barcode { get; init; }
    public string? BarcodeOrSku { get; init; }
    public string? Note { get; init; }
    public string? UnitName { get; init; }

    public decimal Price { get; init; }

    public decimal PromotionPriceOrPrice { get; init; }
    public bool HasPromotion { get; init; }
    public string PromotionName { get; init; } = string.Empty;
    public decimal? PromotionPrice { get; init; }
    public decimal? PromotionTaxIncludedPrice { get; init; }
    public string PromotionPriceText { get; init; } = string.Empty;
    public string PromotionConditionText { get; init; } = string.Empty;
    public string PromotionPeriodText { get; init; } = string.Empty;

    public bool AllowPromotion { get; init; }
    public decimal? Cost { get; init; }
    public bool TrackInventory { get; init; }
    public decimal? TaxRate { get; init; }
    public bool Active { get; init; }

    public decimal TaxIncludedPrice { get; init; }
    public bool IsAvailableForSale { get; init; }

    /// <summary>Prices keyed by price book id.</summary>
    public Dictionary<long, decimal?> PriceBookPrices { get; init; } = new();

    /// <summary>
    /// Invariant culture keeps the digits free of culture-specific formatting, so id 42 gives
    /// "pb_42_price". Both the schema and the row fill call this method, so the names always match.
    /// </summary>
    public static string PriceBookColumnName(long priceBookId) =>
        "pb_" + priceBookId.ToString(CultureInfo.InvariantCulture) + "_price";

    /// <summary>
    /// Builds the Product data source with an explicit schema, so that every column
    /// exists even when there are no rows.
    /// </summary>
    public static DataTable BuildProductDataTable(
        IEnumerable<ProductPayload> rows,
        IReadOnlyCollection<long> priceBookIds)
    {
        // A column is nullable exactly when its property is a reference type marked nullable or a
        // Nullable value type. Any other column must always receive a value.
        var table = new DataTable("Product");
        AddColumn(table, "sku", typeof(string), allowNull: true);
        AddColumn(table, "barcode", typeof(string), allowNull: true);
        AddColumn(table, "barcodeOrSku", typeof(string), allowNull: true);
        AddColumn(table, "name", typeof(string), allowNull: false);
        AddColumn(table, "note", typeof(string), allowNull: true);
        AddColumn(table, "unitName", typeof(string), allowNull: true);
        AddColumn(table, "price", typeof(decimal), allowNull: false);
        AddColumn(
            table,
            "promotionPriceOrPrice",
            typeof(decimal),
            allowNull: false);
        AddColumn(table, "hasPromotion", typeof(bool), allowNull: false);
        AddColumn(table, "promotionName", typeof(string), allowNull: false);
        AddColumn(table, "promotionPrice", typeof(decimal), allowNull: true);
        AddColumn(
            table,
            "promotionTaxIncludedPrice",
            typeof(decimal),
            allowNull: true);
        AddColumn(table, "promotionPriceText", typeof(string), allowNull: false);
        AddColumn(
            table,
            "promotionConditionText",
            typeof(string),
            allowNull: false);
        AddColumn(table, "promotionPeriodText", typeof(string), allowNull: false);
        AddColumn(table, "allowPromotion", typeof(bool), allowNull: false);
        AddColumn(table, "cost", typeof(decimal), allowNull: true);
        AddColumn(table, "trackInventory", typeof(bool), allowNull: false);
        AddColumn(table, "taxRate", typeof(decimal), allowNull: true);
        AddColumn(table, "active", typeof(bool), allowNull: false);
        AddColumn(
            table,
            "taxIncludedPrice",
            typeof(decimal),
            allowNull: false);
        AddColumn(
            table,
            "isAvailableForSale",
            typeof(bool),
            allowNull: false);
        // Adds one column per price book id. A duplicate id makes Columns.Add throw
        // DuplicateNameException.
        foreach (var id in priceBookIds)
            AddColumn(table, PriceBookColumnName(id), typeof(decimal), allowNull: true);

        foreach (var product in rows)
        {
            var row = table.NewRow();
            // The object? cast lets ?? fall back to DBNull.Value, because a DataRow stores missing
            // values as DBNull rather than null.
            row["sku"] = (object?)product.Sku ?? DBNull.Value;
            row["barcode"] = (object?)product.Barcode ?? DBNull.Value;
            row["barcodeOrSku"] = (object?)product.BarcodeOrSku ?? DBNull.Value;
            row["name"] = product.Name;
            row["note"] = (object?)product.Note ?? DBNull.Value;
            row["unitName"] = (object?)product.UnitName ?? DBNull.Value;
            row["price"] = product.Price;
            row["promotionPriceOrPrice"] = product.PromotionPriceOrPrice;
            row["hasPromotion"] = product.HasPromotion;
            row["promotionName"] = product.PromotionName;
            // A present decimal? is stored as a boxed decimal, and an absent one becomes DBNull.
            row["promotionPrice"] = product.PromotionPrice ?? (object)DBNull.Value;
            row["promotionTaxIncludedPrice"] =
                product.PromotionTaxIncludedPrice ?? (object)DBNull.Value;
            row["promotionPriceText"] = product.PromotionPriceText;
            row["promotionConditionText"] = product.PromotionConditionText;
            row["promotionPeriodText"] = product.PromotionPeriodText;
            row["allowPromotion"] = product.AllowPromotion;
            row["cost"] = product.Cost ?? (object)DBNull.Value;
            row["trackInventory"] = product.TrackInventory;
            row["taxRate"] = product.TaxRate ?? (object)DBNull.Value;
            row["active"] = product.Active;
            row["taxIncludedPrice"] = product.TaxIncludedPrice;
            row["isAvailableForSale"] = product.IsAvailableForSale;
            foreach (var id in priceBookIds)
            {
                // An id missing from PriceBookPrices leaves price null, the same as a stored null,
                // so both become DBNull. For example, ids {1, 2} with only 1 stored leaves
                // pb_2_price empty.
                product.PriceBookPrices.TryGetValue(id, out var price);
                row[PriceBookColumnName(id)] = (object?)price ?? DBNull.Value;
            }
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// AllowDBNull is fixed per column, so the DataTable rejects a DBNull value in a non-nullable
    /// column.
    /// </summary>
    private static void AddColumn(DataTable table, string name, Type type, bool allowNull)
    {
        table.Columns.Add(new DataColumn(name, type) { AllowDBNull = allowNull });
    }
}
