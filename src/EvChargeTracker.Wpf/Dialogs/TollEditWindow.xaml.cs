/*
 * A dialog that creates or edits one toll entry, either a route toll or a vignette with a validity
 * period, for a vehicle, with an optional receipt file. LoadAsync runs once the window is loaded.
 * It fills the combos and fields from the stored entry or from defaults, then clears _loading so
 * the date, currency and duration handlers begin to react. Changing the date or currency looks up
 * an EUR rate, and _lastRateKey records the date and currency pair last used so an unchanged date
 * does not trigger another lookup. Save_Click validates the form, loads or creates the entity,
 * links or creates the receipt invoice, and writes everything in one SaveChangesAsync call.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace EvChargeTracker.Wpf.Dialogs;

public partial class TollEditWindow : Window
{
    /// <summary>
    /// Null when the dialog creates a new entry.
    /// </summary>
    private readonly int? _tollId;
    /// <summary>
    /// Id of the stored invoice linked as receipt. Picking a new file clears it and removing the
    /// receipt clears both this and _newFile, so at most one of the two is ever set.
    /// </summary>
    private int? _invoiceId;
    /// <summary>
    /// A receipt read from disk but not yet saved. Sha256 is the lowercase hex hash of Content, and
    /// Save uses it to reuse an invoice that already holds the same bytes.
    /// </summary>
    private (string FileName, byte[] Content, string Sha256)? _newFile;
    /// <summary>
    /// Set only after a successful save, from the id the database assigned.
    /// </summary>
    public int? SavedId { get; private set; }

    public TollEditWindow(int? tollId)
    {
        InitializeComponent();
        _tollId = tollId;
        CurrencyBox.ItemsSource = Currencies.Supported;
        CurrencyBox.SelectedItem = "EUR";
        CountryBox.ItemsSource = Countries;
        // Each choice holds a day count and a month count; (0, 0) is the custom option, which
        // leaves "Valid until" as typed.
        DurationBox.ItemsSource = new[]
        {
            new DurationChoice(0, 0, Loc.T("TL_DurationCustom")),
            new DurationChoice(1, 0, Loc.F("TL_Days", 1)),
            new DurationChoice(10, 0, Loc.F("TL_Days", 10)),
            new DurationChoice(30, 0, Loc.F("TL_Days", 30)),
            new DurationChoice(0, 2, Loc.F("TL_Months", 2)),
            new DurationChoice(0, 12, Loc.T("TL_OneYear"))
        };
        // This fires Duration_Changed, but _loading is still true, so ApplyDuration returns
        // without touching the fields.
        DurationBox.SelectedIndex = 0;
        Loaded += async (_, _) => await LoadAsync();
    }

    private static readonly string[] Countries = ["AT", "CH", "IT", "FR", "SI", "HR", "CZ", "SK", "HU", "PL",
                                                  "ES", "PT", "DE", "NL", "BE", "DK", "NO", "SE", "GB", "BG", "RO", "GR", "RS"];

    /// <summary>Known toll operators shown in the combo, besides those already used.</summary>
    private static readonly string[] KnownOperators =
    [
        "ASFINAG", "Autostrade per l'Italia", "Telepass", "Bip&Go", "VINCI Autoroutes", "SANEF", "APRR",
        "DARS", "HAC", "eDálnice", "Brennero A22"
    ];

    /// <summary>
    /// IsChecked is a nullable bool, so both false and null count as a route toll.
    /// </summary>
    private bool IsVignette => VignetteRadio.IsChecked == true;
    /// <summary>
    /// Falls back to EUR when nothing is selected.
    /// </summary>
    private string SelectedCurrency => CurrencyBox.SelectedItem as string ?? "EUR";

    private async Task LoadAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            TollEntry? toll = null;
            // Loaded untracked with its invoice so the receipt label can be built. An id not found
            // here leaves toll null, and the form shows new-entry defaults.
            if (_tollId is { } id)
                toll = await AppState.VisibleTolls(db).AsNoTracking().Include(t => t.Invoice)
                    .FirstOrDefaultAsync(t => t.Id == id);

            var vehicleId = toll?.VehicleId;
            // Inactive vehicles are hidden, except the one the entry already uses, so an old entry
            // still shows its vehicle.
            var vehicles = await AppState.VisibleVehicles(db).AsNoTracking()
                .Where(v => v.IsActive || v.Id == vehicleId).OrderBy(v => v.Name).ToListAsync();
            VehicleBox.ItemsSource = vehicles;

            // Operators used before, with blanks dropped, are merged with the built-in list. Union
            // removes duplicates before sorting.
            var seen = await AppState.VisibleTolls(db).Select(t => t.Operator).Where(o => o != "").Distinct().ToListAsync();
            OperatorBox.ItemsSource = seen.Union(KnownOperators).OrderBy(o => o).ToList();

            if (toll == null)
            {
                // Preselects the app's current vehicle, or else the only vehicle when exactly one
                // is listed.
                VehicleBox.SelectedItem = vehicles.FirstOrDefault(v => v.Id == AppState.VehicleId) ?? (vehicles.Count == 1 ? vehicles[0] : null);
                DateBox.Text = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                RateBox.Text = "1";
            }
            else
            {
                VehicleBox.SelectedItem = vehicles.FirstOrDefault(v => v.Id == toll.VehicleId);
                RouteRadio.IsChecked = toll.Kind == TollKind.Route;
                VignetteRadio.IsChecked = toll.Kind == TollKind.Vignette;
                DateBox.Text = toll.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                ValidToBox.Text = toll.ValidTo?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";
                CountryBox.Text = toll.Country;
                OperatorBox.Text = toll.Operator;
                RouteBox.Text = toll.Route;
                AmountBox.Text = Num.Format(toll.Amount, 2, 2);
                // A stored currency that is no longer supported is shown as EUR.
                CurrencyBox.SelectedItem = Currencies.IsSupported(toll.Currency) ? toll.Currency : "EUR";
                RateBox.Text = Num.Format(toll.EurRate, 6);
                NotesBox.Text = toll.Notes;
                _invoiceId = toll.InvoiceId;
                if (toll.Invoice is { } inv) ReceiptText.Text = InvoiceLabel.Of(inv.Issuer, inv.InvoiceNumber, inv.InvoiceDate) + " · " + inv.FileName;
            }
            // Marks the loaded date and currency as already fetched, so the first focus loss on
            // the date does not overwrite the stored rate.
            _lastRateKey = DateBox.Text + "|" + SelectedCurrency;
        }
        catch (Exception ex)
        {
            // A load error is shown, and the finally block still unlocks and lays out the form.
            ErrorText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            // From here on, date, currency and duration changes react. Setting CurrencyBox above
            // fired its handler while still loading, which kept the stored rate.
            _loading = false;
            ApplyKind();
            ShowRate();
            ShowReceipt();
        }
    }

    // — kind ————————————————————————————————————————————————————————————————

    private void Kind_Changed(object sender, RoutedEventArgs e) => ApplyKind();

    private void ApplyKind()
    {
        // Radio Checked events can fire during InitializeComponent before the named elements are
        // assigned; this check skips that early call.
        if (ValidityPanel is null) return;
        ValidityPanel.Visibility = IsVignette ? Visibility.Visible : Visibility.Collapsed;
        DateLabel.Text = Loc.T(IsVignette ? "TL_ValidFrom" : "PR_Date");
        RouteLabel.Text = Loc.T(IsVignette ? "TL_VignetteName" : "TL_Route");
    }

    /// <summary>Picking a validity preset fills in "Valid until".</summary>
    private void Duration_Changed(object sender, SelectionChangedEventArgs e) => ApplyDuration();

    private void ApplyDuration()
    {
        // A preset needs a parsed start date. A blank or unreadable date leaves "Valid until"
        // unchanged.
        if (_loading || DurationBox.SelectedItem is not DurationChoice choice)
            return;
        if (choice is { Days: 0, Months: 0 } || !TryDate(DateBox.Text, out var from) || from == null)
            return;

        // The end day is inclusive. Starting on day 1 with 10 days ends on day 10, 1 day ends on
        // the start day, and 2 months from the 1st ends on the last day of the following month.
        var until = choice.Months > 0 ? from.Value.AddMonths(choice.Months).AddDays(-1) : from.Value.AddDays(choice.Days - 1);
        ValidToBox.Text = until.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    // — rate ————————————————————————————————————————————————————————————————

    private string _lastRateKey = "";
    private bool _loading = true;

    // When the date loses focus the rate for a foreign currency is fetched from the ECB.
    private async void DateBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Ignores focus changes while the form is still filling.
        if (_loading)
            return;
        ApplyDuration();
        // Fetches only when the date text or currency differs from the pair last used.
        if (DateBox.Text + "|" + SelectedCurrency != _lastRateKey)
            await RefreshRateAsync();
    }

    private async void CurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;
        await RefreshRateAsync();
    }

    private async void GetRate_Click(object sender, RoutedEventArgs e) => await RefreshRateAsync();

    private void ShowRate()
    {
        var currency = SelectedCurrency;
        RateLabel.Text = Loc.T("TL_Rate") + ": 1 EUR = … " + currency;
        // The rate row is hidden for EUR, where the rate is fixed at 1.
        RatePanel.Visibility = currency == "EUR" ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RefreshRateAsync()
    {
        var currency = SelectedCurrency;
        // The key is updated before the lookup, so a failed or empty lookup is not retried on
        // every focus loss; Get rate retries it.
        _lastRateKey = DateBox.Text + "|" + currency;
        ShowRate();
        RateInfoText.Text = "";
        // EUR needs no lookup; the rate is always 1.
        if (currency == "EUR")
        {
            RateBox.Text = "1";
            return;
        }
        // Without a valid date, RateBox keeps whatever was typed.
        if (!TryDate(DateBox.Text, out var day) || day == null)
            return;

        try
        {
            await using var db = AppState.NewDb();
            // A null result shows M_NoRate and leaves RateBox as it was.
            var rate = await AppState.Rates.GetRateAsync(db, currency, day.Value);
            if (rate == null)
                RateInfoText.Text = Loc.T("M_NoRate");
            else
            {
                RateBox.Text = Num.Format(rate, 6);
                RateInfoText.Text = Loc.F("M_RateEcb", day.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
            }
        }
        catch (Exception ex)
        {
            RateInfoText.Text = ex.GetBaseException().Message;
        }
    }

    // — receipt ————————————————————————————————————————————————————————————

    private void AttachReceipt_Click(object sender, RoutedEventArgs e)
    {
        // Builds a pattern such as "*.pdf;*.png" from the reader's extensions for the first filter
        // entry.
        var filter = string.Join(";", InvoiceReader.Extensions.Select(x => "*" + x));
        var dialog = new OpenFileDialog { Filter = Loc.T("IN_FileTypes") + "|" + filter + "|PDF|*.pdf" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // The size is checked before the bytes are read, so an oversized file is never loaded.
            if (info.Length > InvoiceReader.MaxBytes)
            {
                ErrorText.Text = Loc.F("IN_TooLarge", 15);
                return;
            }
            var content = File.ReadAllBytes(dialog.FileName);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)).ToLowerInvariant();
            _newFile = (info.Name, content, hash);
            // A newly picked file replaces any linked stored invoice.
            _invoiceId = null;
            ReceiptText.Text = info.Name;
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
        // Runs after both success and failure so the buttons match the current state.
        ShowReceipt();
    }

    private async void OpenReceipt_Click(object sender, RoutedEventArgs e)
    {
        // A stored invoice is opened by id; an unsaved file is shown from memory.
        if (_invoiceId is { } invoiceId)
        {
            await InvoiceFiles.OpenAsync(invoiceId, this);
            return;
        }
        if (_newFile is { } file)
            new InvoiceViewerWindow(null, file.FileName, file.Content, file.FileName) { Owner = this }.Show();
    }

    private void RemoveReceipt_Click(object sender, RoutedEventArgs e)
    {
        _invoiceId = null;
        _newFile = null;
        ShowReceipt();
    }

    /// <summary>Open and remove are offered only while a receipt is attached.</summary>
    private void ShowReceipt()
    {
        var hasReceipt = _invoiceId is not null || _newFile is not null;
        OpenReceiptButton.Visibility = RemoveReceiptButton.Visibility = hasReceipt ? Visibility.Visible : Visibility.Collapsed;
        // Clears a stale label when the receipt is removed.
        if (!hasReceipt) ReceiptText.Text = "";
    }

    // — save ————————————————————————————————————————————————————————————————

    private static bool TryDate(string text, out DateOnly? day)
    {
        // Empty text counts as valid with a null day, so callers that need a date also check for
        // null. One- or two-digit day and month with a four-digit year are accepted.
        day = null;
        text = text.Trim();
        if (text.Length == 0)
            return true;
        if (!DateOnly.TryParseExact(text, ["d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return false;
        day = d;
        return true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // Returns without a message when editing is not allowed.
        if (!AppState.CanEditSessions)
            return;
        if (VehicleBox.SelectedItem is not Vehicle vehicle) { ShowInvalid("Vehicle"); return; }
        // The label named in the error matches the one ApplyKind shows for the current kind.
        if (!TryDate(DateBox.Text, out var day) || day == null) { ShowInvalid(IsVignette ? "TL_ValidFrom" : "PR_Date"); return; }

        DateOnly? validTo = null;
        if (IsVignette)
        {
            // A vignette needs an end date no earlier than its start; a single-day validity is
            // allowed.
            if (!TryDate(ValidToBox.Text, out validTo) || validTo == null || validTo < day)
            { ShowInvalid("TL_ValidTo"); return; }
        }

        var amount = Num.Parse(AmountBox.Text);
        if (amount == null || amount <= 0) { ShowInvalid("TL_Amount"); return; }
        var currency = SelectedCurrency;
        // For EUR the rate box is ignored and 1 is stored.
        var rate = currency == "EUR" ? 1m : Num.Parse(RateBox.Text);
        if (rate == null || rate <= 0) { ShowInvalid("TL_Rate"); return; }

        try
        {
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            TollEntry? toll;
            if (_tollId is { } id)
            {
                // Loaded with tracking this time, so the changes below are saved.
                toll = await AppState.VisibleTolls(db).FirstOrDefaultAsync(t => t.Id == id);
                if (toll == null) { ErrorText.Text = Loc.T("M_SaveFailed"); return; }
            }
            else
            {
                toll = new TollEntry();
                db.Tolls.Add(toll);
            }
            // Switching to another vehicle requires it to be visible and active. Keeping the
            // current vehicle passes even when it is inactive.
            if (toll.VehicleId != vehicle.Id && !await AppState.VisibleVehicles(db).AnyAsync(v => v.Id == vehicle.Id && v.IsActive))
            { ErrorText.Text = Loc.T("MD_VehicleLocked"); return; }

            toll.VehicleId = vehicle.Id;
            toll.Kind = IsVignette ? TollKind.Vignette : TollKind.Route;
            toll.Date = day.Value;
            toll.ValidTo = validTo;
            // Text fields are trimmed and cut to fixed lengths; the country code is upper-cased
            // and kept to 3 characters.
            toll.Country = Truncate(CountryBox.Text.Trim().ToUpperInvariant(), 3);
            toll.Operator = Truncate(OperatorBox.Text.Trim(), 100);
            toll.Route = Truncate(RouteBox.Text.Trim(), 200);
            toll.Amount = Money.Round(amount.Value);
            toll.Currency = currency;
            // Six decimals, the same precision the rate box shows.
            toll.EurRate = Math.Round(rate.Value, 6);
            toll.Notes = Truncate(NotesBox.Text.Trim(), 500);

            // With no new file, the linked id is written as it stands, which is null after a
            // removal.
            if (_newFile is { } file)
            {
                // The same file is only attached once; links to existing receipts.
                var existing = await db.Invoices.Where(i => i.TenantId == tenantId && i.Sha256 == file.Sha256)
                    .Select(i => (int?)i.Id).FirstOrDefaultAsync();
                // Another invoice of this tenant with the same hash is linked instead of storing
                // the bytes twice.
                if (existing != null)
                    toll.InvoiceId = existing;
                else
                {
                    // Keeps the last 260 characters so the extension survives. A 300-character
                    // name loses its first 40.
                    var fileName = file.FileName.Length <= 260 ? file.FileName : file.FileName[^260..];
                    // The issuer falls back to the toll section title when no operator was
                    // entered.
                    var invoice = new Invoice
                    {
                        TenantId = tenantId, Issuer = Truncate(toll.Operator.Length > 0 ? toll.Operator : Loc.T("Nav_Tolls"), 100),
                        InvoiceDate = day, FileName = fileName, Content = file.Content, Sha256 = file.Sha256,
                        UploadedAt = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified)
                    };
                    // When a storage folder is configured, the bytes go to a file and Content is
                    // emptied so only the path is kept; otherwise the bytes stay in the row.
                    var folder = await InvoiceStore.RootAsync(db);
                    if (folder != null)
                    {
                        invoice.StoragePath = await InvoiceStore.WriteAsync(folder, tenantId, day, file.Sha256, fileName, file.Content);
                        invoice.Content = [];
                    }
                    db.Invoices.Add(invoice);
                    // Setting the navigation lets the save fill in the new invoice's id on the
                    // entry.
                    toll.Invoice = invoice;
                }
            }
            else
                toll.InvoiceId = _invoiceId;

            await db.SaveChangesAsync();
            // The id is read after saving because a new entry gets it from the database.
            SavedId = toll.Id;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    private void ShowInvalid(string key) => ErrorText.Text = Loc.F("M_Invalid", Loc.T(key));

    /// <summary>
    /// Plain cut at the length, with no ellipsis; text already short enough is returned as is.
    /// </summary>
    internal static string Truncate(string text, int length) => text.Length <= length ? text : text.Substring(0, length);
}
