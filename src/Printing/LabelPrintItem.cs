namespace NorraDex.Client.Sidecar.Printing;

/// <summary>
///     Элемент печати этикеток: товар и число копий.
/// </summary>
/// <param name="Product">Товар.</param>
/// <param name="Copies">Число копий этикетки.</param>
internal sealed record LabelPrintItem(ProductPayload Product, int Copies);
