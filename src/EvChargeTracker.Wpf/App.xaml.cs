/*
 * Starts the application: routes unhandled UI-thread exceptions to a message box, loads saved
 * settings, applies their theme and language, then creates and shows the main window.
 */
using System.Windows;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandledException;

        // Must run first, because the theme and language steps below read LocalSettings.Current.
        LocalSettings.Load();
        ThemeManager.Apply(LocalSettings.Current.Theme);
        Loc.Load(LocalSettings.Current.Language);

        var window = new MainWindow();
        try
        {
            window.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
        }
        catch
        {
        }
        MainWindow = window;
        window.Show();
    }

    private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "Fenvefen", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }
}
