using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>Adds or edits one charging session; a copy or an invoice line can seed a new one.</summary>
public partial class SessionEditWindow : Window
{
    /// <summary>Null when the dialog creates a new session.</summary>
    private readonly int? _sessionId;
    private readonly int? _copyFromId;
    private readonly SessionPrefill? _prefill;
    private int? _invoiceId;
    private string _lastRateKey = "";
    private bool _loading = true;

    /// <summary>Id of the saved session, set just before DialogResult becomes true.</summary>
    public int? SavedId { get; private set; }

    public SessionEditWindow(int? sessionId, int? copyFromId = null, SessionPrefill? prefill = null)
    {
        InitializeComponent();
        _sessionId = sessionId;
        _copyFromId = copyFromId;
        _prefill = prefill;
        ConnectorBox.ItemsSource = Enum.GetValues<ConnectorType>();
        ConnectorBox.SelectedItem = ConnectorType.AC;
        CurrencyBox.ItemsSource = Currencies.Supported;
        CurrencyBox.SelectedItem = "EUR";
        Loaded += async (_, _) => await LoadAsync();
    }

    private string SelectedCurrency => CurrencyBox.SelectedItem as string ?? "EUR";

    private async Task LoadAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            ChargingSession? session = null;
            // Only sessions of the user's visible vehicles are loaded, for editing and copying alike.
            if ((_sessionId ?? _copyFromId) is { } id)
                session = await AppState.VisibleSessions(db, false).AsNoTracking().FirstOrDefaultAsync(s => s.Id == id);

            var (vehicleId, networkId, cardId) = (session?.VehicleId, session?.NetworkId, session?.CardId);
            var vehicles = await AppState.VisibleVehicles(db).AsNoTracking()
                .Where(v => v.IsActive || v.Id == vehicleId).OrderBy(v => v.Name).ToListAsync();
            VehicleBox.ItemsSource = vehicles;
            var none = new NamedChoice(0, "–");
            var networks = new List<NamedChoice> { none };
            networks.AddRange(await db.Networks.AsNoTracking().Where(n => n.IsActive || n.Id == networkId)
                .OrderBy(n => n.Name).Select(n => new NamedChoice(n.Id, n.Name)).ToListAsync());
            NetworkBox.ItemsSource = networks;
            var cards = new List<NamedChoice> { none };
            cards.AddRange(await db.Cards.AsNoTracking().Where(c => c.IsActive || c.Id == cardId)
                .OrderBy(c => c.Name).Select(c => new NamedChoice(c.Id, c.Name)).ToListAsync());
            CardBox.ItemsSource = cards;

            if (session is null)
            {
                VehicleBox.SelectedItem = vehicles.FirstOrDefault(v => v.Id == AppState.VehicleId) ?? (vehicles.Count == 1 ? vehicles[0] : null);
                StartBox.Text = DateTime.Now.ToString(DateFormats.DateTime, CultureInfo.InvariantCulture);
                NetworkBox.SelectedItem = none;
                CardBox.SelectedItem = none;
                RateBox.Text = "1";
            }
            else
            {
                VehicleBox.SelectedItem = vehicles.FirstOrDefault(v => v.Id == session.VehicleId);
                StartBox.Text = session.StartedAt.ToString(DateFormats.DateTime, CultureInfo.InvariantCulture);
                OdometerBox.Text = session.OdometerKm.ToString(CultureInfo.CurrentCulture);
                SocBeforeBox.Text = session.SocBeforePercent.ToString(CultureInfo.CurrentCulture);
                SocAfterBox.Text = session.SocAfterPercent.ToString(CultureInfo.CurrentCulture);
                NetworkBox.SelectedItem = networks.FirstOrDefault(n => n.Id == session.NetworkId) ?? none;
                CardBox.SelectedItem = cards.FirstOrDefault(c => c.Id == session.CardId) ?? none;
                ConnectorBox.SelectedItem = session.Connector;
                EnergyBox.Text = Num.Format(session.EnergyKWh, 3);
                PriceBox.Text = Num.Format(session.PricePerKWhNominal, 5, 2);
                ChargeCostBox.Text = Num.Format(session.ChargeCost, 2, 2);
                BlockingMinutesBox.Text = session.BlockingMinutes.ToString(CultureInfo.CurrentCulture);
                BlockingFeePerHourBox.Text = Num.Format(session.BlockingFeePerHour, 5, 2);
                BlockingFeeBox.Text = Num.Format(session.BlockingFee, 2, 2);
                SessionFeeBox.Text = Num.Format(session.SessionFee, 2, 2);
                CurrencyBox.SelectedItem = Currencies.IsSupported(session.Currency) ? session.Currency : "EUR";
                RateBox.Text = Num.Format(session.EurRate, 6);
                AddressBox.Text = session.Address;
                ChargePointBox.Text = session.ChargePointId ?? "";
                // A copy is a new session: it keeps the values, not the invoice link.
                if (_sessionId is not null) _invoiceId = session.InvoiceId;
            }

            if (_prefill is { } p)
            {
                StartBox.Text = p.StartedAt.ToString(DateFormats.DateTime, CultureInfo.InvariantCulture);
                if (p.EnergyKWh is { } energy) EnergyBox.Text = Num.Format(energy, 3);
                if (p.PricePerKWh is { } price) PriceBox.Text = Num.Format(price, 5, 2);
                if (p.EnergyAmount is { } amount) ChargeCostBox.Text = Num.Format(amount, 2, 2);
                if (p.BlockingFee is { } blockingFee)
                {
                    BlockingFeeBox.Text = Num.Format(blockingFee, 2, 2);
                    if (p.BlockingMinutes is int minutes && minutes > 0)
                    {
                        BlockingMinutesBox.Text = minutes.ToString(CultureInfo.CurrentCulture);
                        BlockingFeePerHourBox.Text = Num.Format(blockingFee * 60m / minutes, 5, 2);
                    }
                }
                if (p.OtherFees is { } fees) SessionFeeBox.Text = Num.Format(fees, 2, 2);
                if (Enum.TryParse<ConnectorType>(p.Connector, true, out var connector)) ConnectorBox.SelectedItem = connector;
                if (p.ChargePointId is { } chargePoint) ChargePointBox.Text = chargePoint;
                _invoiceId = p.InvoiceId;
                // The issuer names the card or network the invoice came from.
                if (p.Issuer is { } issuer)
                {
                    if (cards.FirstOrDefault(c => c.Id != 0 && string.Equals(c.Name, issuer, StringComparison.OrdinalIgnoreCase)) is { } card)
                        CardBox.SelectedItem = card;
                    else if (networks.FirstOrDefault(n => n.Id != 0 && string.Equals(n.Name, issuer, StringComparison.OrdinalIgnoreCase)) is { } network)
                        NetworkBox.SelectedItem = network;
                }
            }
            _lastRateKey = StartBox.Text + "|" + SelectedCurrency;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            _loading = false;
            ShowRate();
        }
    }

    // — rate ————————————————————————————————————————————————————————————————

    private async void StartBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_loading && StartBox.Text + "|" + SelectedCurrency != _lastRateKey)
            await RefreshRateAsync();
    }

    private async void CurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) await RefreshRateAsync();
    }

    private async void GetRate_Click(object sender, RoutedEventArgs e) => await RefreshRateAsync();

    private void ShowRate()
    {
        var currency = SelectedCurrency;
        RateLabel.Text = Loc.T("TL_Rate") + ": 1 EUR = … " + currency;
        RatePanel.Visibility = currency == "EUR" ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RefreshRateAsync()
    {
        var currency = SelectedCurrency;
        _lastRateKey = StartBox.Text + "|" + currency;
        ShowRate();
        RateInfoText.Text = "";
        if (currency == "EUR")
        {
            RateBox.Text = "1";
            return;
        }
        if (!DateFormats.TryParseDateTime(StartBox.Text, out var start))
            return;
        var day = DateOnly.FromDateTime(start);
        try
        {
            await using var db = AppState.NewDb();
            var rate = await AppState.Rates.GetRateAsync(db, currency, day);
            if (rate == null)
                RateInfoText.Text = Loc.T("M_NoRate");
            else
            {
                RateBox.Text = Num.Format(rate, 6);
                RateInfoText.Text = Loc.F("M_RateEcb", day.ToString(DateFormats.Date, CultureInfo.InvariantCulture));
            }
        }
        catch (Exception ex)
        {
            RateInfoText.Text = ex.GetBaseException().Message;
        }
    }

    // — save ————————————————————————————————————————————————————————————————

    /// <summary>An empty box reads as zero; text that is no number reads as null.</summary>
    private static decimal? Optional(TextBox box) => box.Text.Trim().Length == 0 ? 0m : Num.Parse(box.Text);

    private static bool IsWhole(decimal? value, int min, int max) =>
        value is { } v && v == Math.Floor(v) && v >= min && v <= max;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (!AppState.CanEditSessions)
            return;
        if (VehicleBox.SelectedItem is not Vehicle vehicle) { ShowInvalid("F_Vehicle"); return; }
        if (!DateFormats.TryParseDateTime(StartBox.Text, out var start)) { ShowInvalid("F_Date"); return; }
        var odometer = Optional(OdometerBox);
        if (!IsWhole(odometer, 0, int.MaxValue)) { ShowInvalid("F_Odometer"); return; }
        var socBefore = Optional(SocBeforeBox);
        var socAfter = Optional(SocAfterBox);
        if (!IsWhole(socBefore, 0, 100) || !IsWhole(socAfter, 0, 100)) { ShowInvalid("F_Soc"); return; }
        var energy = Num.Parse(EnergyBox.Text);
        if (energy is null or <= 0) { ShowInvalid("F_Energy"); return; }
        var price = Optional(PriceBox);
        if (price is null or < 0) { ShowInvalid("F_Price"); return; }
        // Without a cost of its own, the energy is charged at the nominal price.
        var chargeCost = ChargeCostBox.Text.Trim().Length == 0 ? energy * price : Num.Parse(ChargeCostBox.Text);
        if (chargeCost is null or < 0) { ShowInvalid("F_ChargeCost"); return; }
        var blockingMinutes = Optional(BlockingMinutesBox);
        if (!IsWhole(blockingMinutes, 0, int.MaxValue)) { ShowInvalid("F_BlockMinutes"); return; }
        var feePerHour = Optional(BlockingFeePerHourBox);
        if (feePerHour is null or < 0) { ShowInvalid("F_BlockPerHour"); return; }
        var blockingFee = Optional(BlockingFeeBox);
        if (blockingFee is null or < 0) { ShowInvalid("F_BlockFee"); return; }
        var sessionFee = Optional(SessionFeeBox);
        if (sessionFee is null or < 0) { ShowInvalid("F_SessionFee"); return; }
        var currency = SelectedCurrency;
        var rate = currency == "EUR" ? 1m : Num.Parse(RateBox.Text);
        if (rate is null or <= 0) { ShowInvalid("TL_Rate"); return; }

        try
        {
            await using var db = AppState.NewDb();
            ChargingSession? session;
            if (_sessionId is { } id)
            {
                session = await AppState.VisibleSessions(db, false).FirstOrDefaultAsync(s => s.Id == id);
                if (session == null) { ErrorText.Text = Loc.T("M_SaveFailed"); return; }
            }
            else
            {
                session = new ChargingSession();
                db.Sessions.Add(session);
            }
            // Changing to another vehicle requires it to be active and visible.
            if (session.VehicleId != vehicle.Id && !await AppState.VisibleVehicles(db).AnyAsync(v => v.Id == vehicle.Id && v.IsActive))
            { ErrorText.Text = Loc.T("MD_VehicleLocked"); return; }

            var network = NetworkBox.SelectedItem as NamedChoice;
            var card = CardBox.SelectedItem as NamedChoice;
            session.VehicleId = vehicle.Id;
            session.StartedAt = start;
            session.OdometerKm = (int)odometer!.Value;
            session.SocBeforePercent = (int)socBefore!.Value;
            session.SocAfterPercent = (int)socAfter!.Value;
            session.NetworkId = network is { Id: > 0 } ? network.Id : null;
            session.NetworkName = network is { Id: > 0 } ? network.Name : "";
            session.CardId = card is { Id: > 0 } ? card.Id : null;
            session.CardName = card is { Id: > 0 } ? card.Name : "";
            session.Connector = ConnectorBox.SelectedItem is ConnectorType connector ? connector : ConnectorType.AC;
            session.EnergyKWh = Math.Round(energy.Value, 3);
            session.PricePerKWhNominal = Math.Round(price.Value, 5);
            session.ChargeCost = Money.Round(chargeCost.Value);
            session.BlockingMinutes = (int)blockingMinutes!.Value;
            session.BlockingFeePerHour = Math.Round(feePerHour.Value, 5);
            session.BlockingFee = Money.Round(blockingFee.Value);
            session.SessionFee = Money.Round(sessionFee.Value);
            session.Currency = currency;
            session.EurRate = Math.Round(rate.Value, 6);
            session.Address = AddressBox.Text.Trim();
            var chargePoint = ChargePointBox.Text.Trim();
            session.ChargePointId = chargePoint.Length == 0 ? null : chargePoint.Length > 100 ? chargePoint[..100] : chargePoint;
            session.InvoiceId = _invoiceId;

            await db.SaveChangesAsync();
            SavedId = session.Id;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    private void ShowInvalid(string key) => ErrorText.Text = Loc.F("M_Invalid", Loc.T(key));
}
