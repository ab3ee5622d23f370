using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using EvChargeTracker.Wpf.Views;

namespace EvChargeTracker.Wpf.Services;

/// <summary>
/// Lays a <see cref="PrintData"/> out on A4 pages: title, the sessions with their totals, the optional
/// per-network summary and bonus, the tolls, then each invoice with its page images. Black on white,
/// since paper has no theme.
/// </summary>
public static class PrintReport
{
    private const double PageWidth = 793.7, PageHeight = 1122.5, Margin = 48;
    private const double ContentWidth = PageWidth - 2 * Margin, ContentHeight = PageHeight - 2 * Margin;

    private static readonly double[] SessionColumns = [90, 100, 150, 70, 90, 90, 107.7];
    private static readonly double[] SummaryColumns = [250, 100, 120, 227.7];

    public static FixedDocument Build(PrintData data)
    {
        var pages = new PageFlow();
        var baseCurrency = data.Converter.BaseCurrency;

        pages.Add(Text(data.Title, 20, FontWeights.SemiBold));
        pages.Add(Text(data.Subtitle, 12, FontWeights.Normal, 0, 12));

        // sessions
        string[] header = [Loc.T("F_Date"), Loc.T("F_Vehicle"), Loc.T("F_Network") + " / " + Loc.T("F_Card"), Loc.T("F_Energy"),
            Loc.T("F_Total"), $"{Loc.T("F_Total")} ({baseCurrency})", Loc.T("F_Invoice")];
        pages.Add(Row(SessionColumns, header, bold: true));
        decimal baseTotal = 0;
        foreach (var s in data.Sessions)
        {
            var inBase = data.Converter.ToBase(s, s.TotalCost);
            baseTotal += inBase ?? 0;
            var where = string.Join(" / ", new[] { s.NetworkName, s.CardName }.Where(n => n.Length > 0));
            pages.Add(Row(SessionColumns,
            [
                s.StartedAt.ToString(DateFormats.DateTime, CultureInfo.InvariantCulture), s.Vehicle?.DisplayName ?? "", where,
                Num.Format(s.EnergyKWh, 3, 3) + " kWh", Money.Format(s.TotalCost, s.Currency),
                inBase is { } v ? Money.Format(v, baseCurrency) : "–",
                s.InvoiceId is { } id && data.InvoiceLabels.TryGetValue(id, out var label) ? label : "",
            ]), header);
        }
        pages.Add(Row(SessionColumns,
        [
            Loc.T("PR_Sum"), "", data.Sessions.Count.ToString(CultureInfo.CurrentCulture),
            Num.Format(data.Sessions.Sum(s => s.EnergyKWh), 3, 3) + " kWh", "", Money.Format(baseTotal, baseCurrency), "",
        ], bold: true));

        if (data.WithNetworkSummary && data.Sessions.Count > 0)
        {
            pages.Add(Text(Loc.T("PR_ByNetwork"), 14, FontWeights.SemiBold, 16, 4));
            foreach (var network in data.Sessions.GroupBy(s => s.NetworkName.Length > 0 ? s.NetworkName : "–").OrderBy(g => g.Key))
                pages.Add(Row(SummaryColumns,
                [
                    network.Key, network.Count().ToString(CultureInfo.CurrentCulture),
                    Num.Format(network.Sum(s => s.EnergyKWh), 3, 3) + " kWh",
                    Money.Format(network.Sum(s => data.Converter.ToBase(s, s.TotalCost) ?? 0), baseCurrency),
                ]));
        }

        if (data.WithBonus && data.Bonuses is { Count: > 0 } bonuses)
        {
            pages.Add(Text(Loc.T("PR_Bonus"), 14, FontWeights.SemiBold, 16, 4));
            foreach (var (day, amount) in bonuses.OrderBy(b => b.Item1))
                pages.Add(Row(SummaryColumns, [day.ToString(DateFormats.Date, CultureInfo.InvariantCulture), "", "", Money.Format(-amount, baseCurrency)]));
            pages.Add(Row(SummaryColumns, [Loc.T("PR_AfterBonus"), "", "", Money.Format(baseTotal - bonuses.Sum(b => b.Item2), baseCurrency)], bold: true));
        }

        if (data.Tolls is { Count: > 0 } tolls)
        {
            pages.Add(Text(Loc.T("PR_Tolls"), 14, FontWeights.SemiBold, 16, 4));
            decimal tollTotal = 0;
            foreach (var toll in tolls)
            {
                var inBase = TollService.ToBase(toll, data.Converter);
                tollTotal += inBase ?? 0;
                pages.Add(Row(SummaryColumns,
                [
                    TollText.Period(toll) + " · " + Loc.T("TK_" + toll.Kind),
                    string.Join(" ", new[] { toll.Country, toll.Route }.Where(t => t.Length > 0)),
                    Money.Format(toll.Amount, toll.Currency),
                    inBase is { } v ? Money.Format(v, baseCurrency) : "–",
                ]));
            }
            pages.Add(Row(SummaryColumns, [Loc.T("PR_Sum"), "", "", Money.Format(tollTotal, baseCurrency)], bold: true));
        }

        // each invoice: its label, then one page image per page
        foreach (var invoice in data.Invoices)
        {
            pages.NewPage();
            pages.Add(Text(invoice.Label, 14, FontWeights.SemiBold, 0, 8));
            foreach (var image in invoice.Pages)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(image);
                bitmap.EndInit();
                bitmap.Freeze();
                if (pages.Used > 40) pages.NewPage();
                pages.Add(new Image { Source = bitmap, Width = ContentWidth, Height = ContentHeight - pages.Used, Stretch = Stretch.Uniform });
            }
        }
        return pages.Document;
    }

    private static TextBlock Text(string text, double size, FontWeight weight, double top = 0, double bottom = 2) =>
        new() { Text = text, FontSize = size, FontWeight = weight, Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, bottom) };

    private static Grid Row(double[] widths, string[] cells, bool bold = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 1) };
        for (var i = 0; i < widths.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });
            var cell = new TextBlock
            {
                Text = cells[i], FontSize = 10, Foreground = Brushes.Black, TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>A4 pages filled top to bottom; what doesn't fit goes on a new page.</summary>
    private sealed class PageFlow
    {
        private StackPanel? _panel;

        public FixedDocument Document { get; } = new();
        /// <summary>The height taken on the current page.</summary>
        public double Used { get; private set; }

        public void NewPage()
        {
            var page = new FixedPage { Width = PageWidth, Height = PageHeight, Background = Brushes.White };
            _panel = new StackPanel { Width = ContentWidth };
            FixedPage.SetLeft(_panel, Margin);
            FixedPage.SetTop(_panel, Margin);
            page.Children.Add(_panel);
            Document.Pages.Add(new PageContent { Child = page });
            Used = 0;
        }

        /// <summary>Adds an element; a table row that continues on a new page gets its header again.</summary>
        public void Add(FrameworkElement element, string[]? repeatHeader = null)
        {
            element.Measure(new Size(ContentWidth, double.PositiveInfinity));
            var height = element.DesiredSize.Height;
            if (_panel is null || (Used > 0 && Used + height > ContentHeight))
            {
                NewPage();
                if (repeatHeader is not null) Add(Row(SessionColumns, repeatHeader, bold: true));
            }
            _panel!.Children.Add(element);
            Used += height;
        }
    }
}
