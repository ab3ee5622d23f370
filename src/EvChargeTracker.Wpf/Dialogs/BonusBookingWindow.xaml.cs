/*
 * Creates or edits one points booking for a given bonus program. The constructor fills the kind
 * list and leaves loading to the Loaded event. LoadAsync reads the existing booking, if an id was
 * given, and the sessions near its date, then clears _loading and runs the value hint and the
 * expiry suggestion, which were held back until then. Points are shown and typed as magnitudes,
 * and the kind supplies the sign on save. Save_Click validates every field, checks that the
 * program belongs to the current tenant, and writes the booking through a fresh context before
 * closing with a true result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>Manually books points on a bonus program: a collection, a redemption, a correction, or an
/// expiry. A booking may point at a charging session it belongs to.</summary>
public partial class BonusBookingWindow : Window
{
    private readonly BonusProgram _program;
    private readonly int? _bookingId;
    /// <summary>
    /// Setting text and selection during LoadAsync raises the change handlers, so this flag keeps
    /// UpdateHint and SuggestExpiry idle until the form is filled.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the text SuggestExpiry last wrote. If the box differs from it, the user has typed a
    /// date of their own.
    /// </summary>
    private string _suggestedExpiry = "";

    public BonusBookingWindow(BonusProgram program, int? bookingId)
    {
        InitializeComponent();
        _program = program;
        _bookingId = bookingId;

        ProgramText.Text = program.Name;
        PointsLabel.Text = Loc.T("BO_Points") + " (" + program.Unit + ")";

        // LoadAsync casts ItemsSource back to List<KindChoice>, so it must stay a list holding
        // every enum value.
        KindBox.ItemsSource = Enum.GetValues<BonusBookingKind>()
            .Select(k => new KindChoice(k, Loc.T("BK_" + k)))
            .ToList();

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// These kinds are stored with negative points, while the form always shows the absolute value.
    /// </summary>
    private static bool IsNegative(BonusBookingKind kind) =>
        kind is BonusBookingKind.Redeemed or BonusBookingKind.Expired;

    private BonusBookingKind SelectedKind =>
        (KindBox.SelectedItem as KindChoice)?.Kind ?? BonusBookingKind.Earned;

    private async Task LoadAsync()
    {
        BonusBooking? booking = null;
        // Filtering on the program id as well means a booking of another program is not found, and
        // the form then keeps its defaults.
        if (_bookingId is { } id)
        {
            var db = AppState.NewDb();
            try
            {
                booking = await db.BonusBookings.AsNoTracking()
                    .FirstOrDefaultAsync(b => b.Id == id && b.BonusProgramId == _program.Id);
            }
            catch (Exception ex)
            {
                // Returning here skips the session list and leaves _loading true, so the hint and
                // the suggestion stay off.
                ErrorText.Text = ex.GetBaseException().Message;
                return;
            }
            finally { await db.DisposeAsync(); }
        }

        var when = booking?.BookedOn ?? DateOnly.FromDateTime(DateTime.Today);
        var kinds = (List<KindChoice>)KindBox.ItemsSource!;
        // Every enum value is in the list, so a defined stored kind always finds its entry.
        KindBox.SelectedItem = kinds.First(k => k.Kind == (booking?.Kind ?? BonusBookingKind.Earned));
        DateBox.Text = when.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        if (booking is not null)
        {
            // A redemption stored as -150 is shown as 150. The euro value below is shown as a
            // magnitude too.
            var points = IsNegative(booking.Kind) ? Math.Abs(booking.Points) : booking.Points;
            PointsBox.Text = Num.Format(points, 2);
            EuroBox.Text = booking.EuroValue is { } euro
                ? Num.Format(Math.Abs(euro), 2, 2)
                : "";
            DescriptionBox.Text = booking.Description;
            ExpiresBox.Text = booking.ExpiresOn?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";
        }

        // Around the booking date, where sessions are most likely to belong to it.
        var from = when.ToDateTime(TimeOnly.MinValue).AddDays(-60);
        // For a booking date of 15.03 in a non-leap year, the sessions listed start from 14.01
        // 00:00 and before 15.04 00:00.
        var to = when.ToDateTime(TimeOnly.MinValue).AddDays(31);
        // Keeps the linked session in the list even when it lies outside the window.
        int? linked = booking?.SessionId;

        var sessionsDb = AppState.NewDb();
        try
        {
            // && binds tighter than ||, so a session matches if it lies in the window or is the
            // linked one. A null link matches no id.
            var sessions = await AppState.VisibleSessions(sessionsDb, false).AsNoTracking()
                .Where(s => s.StartedAt >= from && s.StartedAt < to || s.Id == linked)
                .OrderByDescending(s => s.StartedAt)
                .Select(s => new
                {
                    s.Id,
                    s.StartedAt,
                    s.EnergyKWh,
                    s.NetworkName,
                })
                .ToListAsync();

            // Id 0 stands for no session, and Save_Click stores it as a null SessionId.
            var choices = new List<NamedChoice>
            {
                new(0, Loc.T("BO_NoSession")),
            };
            choices.AddRange(sessions.Select(s => new NamedChoice(s.Id,
                s.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                + " · " + Num.Format(s.EnergyKWh, 3) + " kWh"
                + (s.NetworkName.Length > 0 ? " · " + s.NetworkName : ""))));

            SessionBox.ItemsSource = choices;
            // If the linked session is not in the result, no session is selected, and saving then
            // clears the link.
            SessionBox.SelectedItem = choices.FirstOrDefault(c => c.Id == linked) ?? choices[0];
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            await sessionsDb.DisposeAsync();
            // Runs even after an error, so the hint and the suggestion are computed once from the
            // loaded values.
            _loading = false;
            UpdateHint();
            SuggestExpiry();
        }
    }

    private void Kind_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateHint();
        SuggestExpiry();
    }

    private void Value_Changed(object sender, TextChangedEventArgs e)
    {
        UpdateHint();
        // Only the date feeds the expiry suggestion. Other boxes change just the value hint.
        if (ReferenceEquals(sender, DateBox))
            SuggestExpiry();
    }

    /// <summary>On a credit with a program expiry term, suggests the expiry date from the booking date
    /// and that term — but only while the field still holds what was last suggested, so a date the
    /// user typed, or one back from the booking being edited, is never overwritten.</summary>
    private void SuggestExpiry()
    {
        // Edited bookings never get suggestions. The null check covers handlers firing inside
        // InitializeComponent before the named elements exist.
        if (_loading || _bookingId is not null || ExpiresBox is null)
            return;
        if (ExpiresBox.Text.Trim().Length > 0 && ExpiresBox.Text != _suggestedExpiry)
            return;

        var suggestion = "";
        // An empty date gives a null day from TryDate and no suggestion. A debit kind yields an
        // empty suggestion, which clears an earlier one.
        if (BonusService.IsCredit(SelectedKind) && TryDate(DateBox.Text, out var day) && day is { } d)
        {
            var expiry = BonusService.DefaultExpiry(_program, d);
            if (expiry is not null)
                suggestion = expiry.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
        ExpiresBox.Text = suggestion;
        _suggestedExpiry = suggestion;
    }

    private void UpdateHint()
    {
        if (_loading || ValueHint is null)
            return;
        var points = Num.Parse(PointsBox.Text);
        // An empty or unparsable point count or date blanks the hint.
        if (points is null || !TryDate(DateBox.Text, out var day) || day is null)
        {
            ValueHint.Text = "";
            return;
        }
        // With 1000 points at 0.01 per point, the hint shows 10 EUR, or -10 EUR for a redemption
        // or expiry.
        var rate = BonusService.RateAt(_program.Rates, day.Value);
        var sign = IsNegative(SelectedKind) ? -1m : 1m;
        ValueHint.Text = rate is null
            ? Loc.T("BO_NoRate")
            : Loc.F("BO_ValueHint",
                Money.Format(sign * points.Value * rate.EuroPerPoint, "EUR"),
                Num.Format(rate.EuroPerPoint, 6, 2),
                _program.Unit);
    }

    private static bool TryDate(string text, out DateOnly? day)
    {
        // Empty text counts as valid with a null day. Callers that need a date must also check for
        // null. Day and month may have one or two digits.
        day = null;
        text = text.Trim();
        if (text.Length == 0)
            return true;
        if (!DateOnly.TryParseExact(text, ["d.M.yyyy", "dd.MM.yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            return false;
        day = value;
        return true;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // Without edit rights the click does nothing.
        if (!AppState.CanEditSessions)
            return;

        if (!TryDate(DateBox.Text, out var day) || day is null)
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("PR_Date"));
            return;
        }

        var kind = SelectedKind;
        var points = Num.Parse(PointsBox.Text);
        // Zero is always rejected. Negative points are allowed only for a correction, because the
        // other kinds take their sign from the kind.
        if (points is null || points == 0 || (kind != BonusBookingKind.Correction && points < 0))
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("BO_Points"));
            return;
        }
        decimal? euro = null;
        if (EuroBox.Text.Trim().Length > 0)
        {
            euro = Num.Parse(EuroBox.Text);
            if (euro is null || euro < 0)
            {
                ErrorText.Text = Loc.F("M_Invalid", Loc.T("BO_EuroValue"));
                return;
            }
        }
        // An empty expiry box saves a null ExpiresOn.
        if (!TryDate(ExpiresBox.Text, out var expires))
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("BO_ExpiresOn"));
            return;
        }

        try
        {
            var db = AppState.NewDb();
            try
            {
                var tenantId = AppState.TenantId;
                // The program is checked against the database for the current tenant rather than
                // trusting the object passed in.
                if (!await db.BonusPrograms.AnyAsync(p => p.Id == _program.Id && p.TenantId == tenantId))
                {
                    ErrorText.Text = Loc.T("M_SaveFailed");
                    return;
                }

                BonusBooking? booking;
                if (_bookingId is { } id)
                {
                    // This query is tracked, so SaveChangesAsync writes the field changes made
                    // below.
                    booking = await db.BonusBookings.FirstOrDefaultAsync(
                        b => b.Id == id && b.BonusProgramId == _program.Id);
                    if (booking is null)
                    {
                        ErrorText.Text = Loc.T("M_SaveFailed");
                        return;
                    }
                }
                else
                {
                    booking = new BonusBooking { BonusProgramId = _program.Id };
                    db.BonusBookings.Add(booking);
                }

                // Math.Round rounds midpoints to even, so 12.345 becomes 12.34, and a redemption
                // of it is stored as -12.34.
                var magnitude = Math.Round(points.Value, 2);
                booking.BookedOn = day.Value;
                booking.Kind = kind;
                booking.Points = IsNegative(kind) ? -Math.Abs(magnitude) : magnitude;
                booking.EuroValue = euro is { } euroValue ? Math.Round(euroValue, 2) : null;
                booking.Description = DescriptionBox.Text.Trim();
                var session = SessionBox.SelectedItem as NamedChoice;
                booking.SessionId = session is { Id: > 0 } ? session.Id : null;
                booking.ExpiresOn = expires;

                await db.SaveChangesAsync();
                // Setting DialogResult closes the window and returns true to the caller of
                // ShowDialog.
                DialogResult = true;
            }
            finally { await db.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed save, keeps the dialog open with the message shown.
            ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    private sealed record KindChoice(BonusBookingKind Kind, string Name);
}
