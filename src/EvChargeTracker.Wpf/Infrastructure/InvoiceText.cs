namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>
/// The text of a document plus its source (<c>FromOcr</c> = text from OCR). <c>OcrUnavailable</c> = OCR was not available.
/// </summary>
public sealed record InvoiceText(string Text, bool FromOcr, bool OcrUnavailable);
