/*
 * Handles either local sign-in or creation of the first administrator, with the mode fixed by the
 * constructor flag. The constructor switches labels and extra fields for the chosen mode and
 * pre-fills the user name from LocalSettings when signing in. Ok_Click validates the input, then
 * calls AuthService on a fresh database context. On success it stores the user name in
 * LocalSettings for the next sign-in and sets DialogResult, which ends the dialog. User holds the
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>Local sign-in and the creation of the first administrator.</summary>
public partial class LoginWindow : Window
{
    private readonly bool _createAdmin;

    /// <summary>The signed-in user on a successful dialog.</summary>
    public AppUser? User { get; private set; }

    public LoginWindow(bool createAdmin)
    {
        InitializeComponent();
        _createAdmin = createAdmin;
        Title = Loc.T("AppTitle");
        if (createAdmin)
        {
            TitleText.Text = Loc.T("L_FirstTitle");
            HintText.Text = Loc.F("L_FirstHint", 8);
            OkButton.Content = Loc.T("L_Create");
            DisplayNamePanel.Visibility = Visibility.Visible;
            RepeatPanel.Visibility = Visibility.Visible;
            UserBox.Text = "admin";
        }
        else
        {
            TitleText.Text = Loc.T("L_Title");
            HintText.Visibility = Visibility.Collapsed;
            OkButton.Content = Loc.T("L_Login");
            UserBox.Text = LocalSettings.Current.LastUserName;
        }
        Loaded += (_, _) =>
        {
            // When signing in with a remembered name, focus goes straight to the password box.
            if (UserBox.Text.Length > 0 && !_createAdmin) PasswordInput.Focus();
            else UserBox.Focus();
        };
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // The user name is trimmed but the password is used exactly as typed.
        var userName = UserBox.Text.Trim();
        var password = PasswordInput.Password;
        if (userName.Length == 0)
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("L_UserName"));
            return;
        }
        // The button stays disabled during the await to block a second submission. Every early
        // return below still passes through finally, which re-enables it.
        OkButton.IsEnabled = false;
        try
        {
            await using var db = AppState.NewDb();
            if (_createAdmin)
            {
                // The minimum length of 8 matches the number shown in the hint text set in the
                // constructor.
                if (password.Length < 8)
                {
                    ErrorText.Text = Loc.F("L_PasswordShort", 8);
                    return;
                }
                if (password != RepeatInput.Password)
                {
                    ErrorText.Text = Loc.T("L_PasswordMismatch");
                    return;
                }
                var displayName = DisplayNameBox.Text.Trim();
                // A blank display name falls back to the user name.
                User = await AuthService.CreateFirstAdminAsync(db, userName,
                    displayName.Length > 0 ? displayName : userName, password);
            }
            else
            {
                User = await AuthService.LoginAsync(db, userName, password);
                // A null result means the sign-in was rejected. The password is cleared and
                // refocused so the user can retry.
                if (User is null)
                {
                    ErrorText.Text = Loc.T("L_Failed");
                    PasswordInput.Clear();
                    PasswordInput.Focus();
                    return;
                }
            }
            // This name pre-fills UserBox the next time the window opens in sign-in mode.
            LocalSettings.Current.LastUserName = User.UserName;
            LocalSettings.Current.Save();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any failure from the database or AuthService is shown as its innermost message, and
            // the dialog stays open.
            ErrorText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            OkButton.IsEnabled = true;
        }
    }
}
