namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// Display row for one invoice: the string properties hold preformatted text for binding, while the
/// matching *Value properties keep raw values for sorting and totals.
/// </summary>
public class InvoiceRow
{
    public int Id { get; init; }
    public string Date { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string Number { get; init; } = "";
    public string Energy { get; init; } = "";
    public string Sum { get; init; } = "";
    public string File { get; init; } = "";
    public string Uploaded { get; init; } = "";

    /// <summary>
    /// DateValue, EnergyValue, SumValue and UploadedValue must agree with Date, Energy, Sum and
    /// Uploaded, since each pair describes one value.
    /// </summary>
    public DateOnly DateValue { get; init; }
    public int Sessions { get; init; }
    public decimal EnergyValue { get; init; }
    public decimal SumValue { get; init; }
    public DateTime UploadedValue { get; init; }
}
