/*
 * View model for one invoice line in a dialog that links invoice charges to recorded charging
 * sessions. A row with a null Charge stands for a manual entry, and most display properties then
 * fall back to empty text. Setting Selected drives the rest of the row: it resets Include and
 * TakeChargePoint and raises change notices for CanCreate, Check and CheckBrush. Check compares
 * the chosen session with the invoice line, and CheckBrush colours the row from that result.
 */
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace EvChargeTracker.Wpf.Dialogs;

// an invoice imported from file: its name, content and hash, plus the text read from it
public sealed record InvoiceImport(string FileName, byte[] Content, string Sha256, InvoiceText Text);

// a single charging-process line of the invoice, with the match the user decides on
public sealed class LinkRow : INotifyPropertyChanged
{
    private bool _include;
    private SessionOption? _selected;
    private bool _takeChargePoint, _takeValues;
    /// <summary>
    /// periodPrice is only shown when the charge carries no per-kWh price of its own.
    /// </summary>
    public LinkRow(RecognizedCharge? charge, decimal? periodPrice = null)
    {
        Charge = charge;
        PeriodPrice = periodPrice;
    }
    public RecognizedCharge? Charge { get; }
    public decimal? PeriodPrice { get; }

    public bool HasCharge => Charge is not null;
    public bool HasChargePoint => !string.IsNullOrEmpty(Charge?.ChargePointId);
    /// <summary>
    /// shows the date alone when the invoice gave no time, and "–" for a charge without a start.
    /// </summary>
    public string When => Charge?.Start is { } at
        ? at.ToString(Charge.HasTime ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", CultureInfo.InvariantCulture)
        : Charge is null ? Loc.T("IN_Manual") : "–";
    public string Energy => Charge?.EnergyKWh is { } e ? $"{Num.Format(e, 3)} kWh" : "";
    public string Amount => Charge?.Amount is { } a ? Num.Format(a, 2, 2) : "";
    /// <summary>
    /// only the fee parts that are present are listed, one per line, so the hint is empty when none
    /// exist.
    /// </summary>
    public string AmountHint => Charge is null ? ""
        : string.Join("\n",
            new[] { Charge.EnergyAmount is { } a ? Loc.T("F_ChargeCost") + ": " + Num.Format(a, 2, 2) : "",
                Charge.BlockingFee is { } f ? Loc.T("F_BlockFee") + ": " + Num.Format(f, 2, 2) + (Charge.BlockingMinutes is { } m ? $" ({m} min)" : "") : "",
                Charge.OtherFees is { } o ? Loc.T("F_SessionFee") + ": " + Num.Format(o, 2, 2) : "" }
                .Where(t => t.Length > 0));
    public string Price => Charge?.PricePerKWh is { } direct ? Num.Format(direct, 5, 2)
        : PeriodPrice is { } fromPeriod ? Num.Format(fromPeriod, 5, 2) : "";
    public string ChargePoint => Charge?.ChargePointId ?? "";
    public string SourceText => Charge?.SourceText ?? "";

    public bool Include { get => _include; set => Set(ref _include, value); }
    public SessionOption? Selected
    {
        get => _selected;
        set
        {
            // Set returns false for the same option, so reassigning it keeps the user's Include
            // and TakeChargePoint choices.
            if (!Set(ref _selected, value))
                return;
            Include = value?.Session is not null;
            // the charge point from the invoice is taken over only when the chosen session has none
            TakeChargePoint = HasChargePoint && value?.Session is { } s && string.IsNullOrWhiteSpace(s.ChargePointId);
            // these properties are computed from Selected and have no setters, so their change
            // notices are raised here.
            OnPropertyChanged(nameof(CanCreate));
            OnPropertyChanged(nameof(Check));
            OnPropertyChanged(nameof(CheckBrush));
        }
    }
    public bool TakeChargePoint { get => _takeChargePoint; set => Set(ref _takeChargePoint, value); }
    public bool TakeValues { get => _takeValues; set => Set(ref _takeValues, value); }
    // a new session can only be created from an invoice line with a start time and no session chosen
    public bool CanCreate => Charge?.Start is not null && Selected?.Session is null;

    public string Check
    {
        get
        {
            // without a chosen session, an invoice line reports no match while a manual row stays
            // blank.
            if (Selected?.Session is not { } s)
                return Charge is null ? "" : Loc.T("IN_NoMatch");
            if (Charge is null)
                return Selected?.OtherInvoice is { } other ? Loc.F("IN_AlreadyLinked", other) : "";
            var issues = new List<string>();
            if (Charge.Start is { } at)
            {
                // a session starting within the invoice's charging period (5 minutes tolerance) counts as matching in time
                var withinPeriod = Charge.End is { } end && s.StartedAt >= at.AddMinutes(-5) && s.StartedAt <= end.AddMinutes(5);
                // the time check runs only on the same day outside the period, so a session at
                // 10:50 against an invoice line starting at 10:00 gives a 50-minute difference.
                if (at.Date != s.StartedAt.Date && !withinPeriod)
                    issues.Add(Loc.F("IN_DiffDay", s.StartedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)));
                else if (Charge.HasTime && !withinPeriod && Math.Abs((s.StartedAt - at).TotalMinutes) >= 5)
                    issues.Add(Loc.F("IN_DiffTime", Math.Round((s.StartedAt - at).TotalMinutes)));
            }
            // differences are session minus invoice, and values below 0.001 kWh or 0.01 are
            // treated as equal.
            if (Charge.EnergyKWh is { } e && Math.Abs(s.EnergyKWh - e) >= 0.001m)
                issues.Add(Loc.F("IN_DiffKwh", Signed(s.EnergyKWh - e, 3)));
            if (Charge.Amount is { } a && Math.Abs(s.TotalCost - a) >= 0.01m)
                issues.Add(Loc.F("IN_DiffAmount", Signed(s.TotalCost - a, 2)));
            if (Selected?.OtherInvoice is { } linked)
                issues.Add(Loc.F("IN_AlreadyLinked", linked));
            return issues.Count != 0 ? string.Join(" · ", issues) : Loc.T("IN_Matches");
        }
    }

    /// <summary>
    /// green only when Check equals the localized match text, and null when the resource is not
    /// found.
    /// </summary>
    public Brush? CheckBrush => Application.Current.TryFindResource(
        Selected?.Session is null ? "AppMutedBrush"
        : Check == Loc.T("IN_Matches") ? "AppGoodBrush" : "AppWarnBrush") as Brush;

    /// <summary>
    /// only positive values get an explicit "+", while zero gets no sign.
    /// </summary>
    private static string Signed(decimal value, int decimals) =>
        (value > 0 ? "+" : "") + Num.Format(value, decimals, Math.Min(2, decimals));

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// returns whether the value changed, so callers can skip follow-up work on an unchanged
    /// assignment.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
