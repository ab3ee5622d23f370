namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>
/// Text z dokladu plus zdroj (<c>FromOcr</c> = text z OCR). <c>OcrUnavailable</c> = OCR nebylo k dispozici.
/// </summary>
public sealed record InvoiceText(string Text, bool FromOcr, bool OcrUnavailable);
