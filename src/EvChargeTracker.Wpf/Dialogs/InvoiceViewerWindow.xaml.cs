/*
 * Shows an invoice's bytes in an embedded WebView2 viewer, with save-as and an option to open the
 * file in the system's default application. When the window loads, ShowAsync writes the bytes to a
 * uniquely named temp file, starts WebView2 with a profile folder under LocalSettings.Folder and
 * points it at that file. Navigations to anything other than a file URI are cancelled and passed
 * to OpenInBrowser. If any step fails, the viewer is hidden and OpenExternal runs instead. On
 * close, TryDelete removes the viewing copy recorded in _path.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.Win32;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>Shows an invoice PDF inside the app (WebView2).</summary>
public partial class InvoiceViewerWindow : Window
{
    /// <summary>
    /// Null for a document that has no stored invoice id; SaveAs_Click and OpenExternal both branch
    /// on this.
    /// </summary>
    private readonly int? _invoiceId;
    private readonly string _fileName;
    private readonly byte[] _content;
    private string? _path;

    public InvoiceViewerWindow(int? invoiceId, string fileName, byte[] content, string caption)
    {
        InitializeComponent();
        _invoiceId = invoiceId;
        _fileName = fileName;
        _content = content;
        CaptionText.Text = caption;
        FileText.Text = fileName;
        Title = caption + " – Fenvefen";
        // Viewing starts only after the window is loaded, so the WebView2 control exists before
        // EnsureCoreWebView2Async is called.
        Loaded += async (_, _) => await ShowAsync();
        // _path is still null if ShowAsync failed before creating the file, and TryDelete then
        // does nothing.
        Closed += (_, _) => TryDelete(_path);
    }

    private async Task ShowAsync()
    {
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "Fenvefen", "View");
            Directory.CreateDirectory(folder);
            // The GUID prefix gives every opening its own file, so two viewers of the same file
            // name do not write to the same path.
            _path = Path.Combine(folder, $"{Guid.NewGuid():N}_{SafeName(_fileName)}");
            await File.WriteAllBytesAsync(_path, _content);

            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(LocalSettings.Folder, "WebView2"));
            await Viewer.EnsureCoreWebView2Async(environment);
            Viewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The PDF viewer must not be able to navigate anywhere else.
            Viewer.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                OpenInBrowser(args.Uri);
            };
            Viewer.CoreWebView2.NavigationStarting += (_, args) =>
            {
                // Only file URIs stay in the viewer. Any other target is cancelled, and
                // OpenInBrowser starts it only if it begins with "http".
                if (!args.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    OpenInBrowser(args.Uri);
                }
            };
            Viewer.Source = new Uri(_path);
        }
        catch (Exception)
        {
            // No WebView2 runtime on this machine: the bundled viewer needs it
            // and the standard viewer works without it.
            Viewer.Visibility = Visibility.Collapsed;
            MessageText.Text = Loc.T("IV_Unavailable");
            MessageText.Visibility = Visibility.Visible;
            OpenExternal();
        }
    }

    /// <summary>
    /// Stored invoices are saved through InvoiceFiles. Only documents without an id use the local
    /// dialog below.
    /// </summary>
    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_invoiceId is { } id)
        {
            await InvoiceFiles.SaveAsAsync(id, this);
            return;
        }
        var extension = Path.GetExtension(_fileName);
        var dialog = new SaveFileDialog
        {
            FileName = SafeName(_fileName),
            Filter = $"{extension.TrimStart('.').ToUpperInvariant()}|*{extension}|*.*|*.*",
        };
        if (dialog.ShowDialog(this) == true) await File.WriteAllBytesAsync(dialog.FileName, _content);
    }

    private void External_Click(object sender, RoutedEventArgs e) => OpenExternal();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenExternal()
    {
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "Fenvefen", "Invoices");
            Directory.CreateDirectory(folder);
            // For id 42 and "inv.pdf", this gives "42_inv.pdf". Without an id the prefix is
            // "import". WriteAllBytes overwrites an existing file of the same name.
            var path = Path.Combine(folder, (_invoiceId?.ToString() ?? "import") + "_" + SafeName(_fileName));
            File.WriteAllBytes(path, _content);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageText.Text = ex.GetBaseException().Message;
            MessageText.Visibility = Visibility.Visible;
        }
    }

    private static void OpenInBrowser(string uri)
    {
        // The broad catch keeps a failed launch from surfacing through the WebView2 event
        // handlers.
        try { if (uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception) { /* nothing to do */ }
    }

    private static void TryDelete(string? path)
    {
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes '_'; for example, "a/b.pdf"
        // becomes "a_b.pdf".
        var safe = new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]);
        // Only an empty input gives an empty result here, and it falls back to "invoice.pdf".
        return safe is "" ? "invoice.pdf" : safe;
    }
}
