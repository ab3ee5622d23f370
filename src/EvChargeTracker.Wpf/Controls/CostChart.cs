/*
 * Draws a month of cumulative cost for two tariffs as step lines on a hand-rendered element.
 * SetData stores the month result and display strings, then invalidates the visual. OnRender then
 * scales cost against a rounded y-maximum and days against the month length, and draws in order:
 * gridlines, day ticks, the optional crossover marker, both series through DrawSeries, and the
 * legend through DrawLegend. Nothing is drawn until SetData has run and the element is at least
 * 160 by 120. Brushes are looked up from resources on each render, with gray as the fallback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Wpf.Controls;

/// <summary>Cumulative monthly cost for the Tariffs comparison view: two step lines (one per tariff),
/// the crossover day when one tariff overtakes the other, and a small legend. Themed line colors plus a
/// redundant line dash style.</summary>
public class CostChart : FrameworkElement
{
    private TariffMonthResult? _data;
    private string _nameA = "";
    private string _nameB = "";
    private string _currency = "";
    private string _crossoverLabel = "";
    private string _dayLabel = "";

    private Brush BrushA => Themed("AppChartABrush");
    private Brush BrushB => Themed("AppChartBBrush");
    private Brush AxisBrush => Themed("AppMutedBrush");
    private Brush GridBrush => Themed("AppChartGridBrush");
    private Brush MarkBrush => Themed("AppTextBrush");

    private Brush Themed(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    public void SetData(TariffMonthResult data, string nameA, string nameB, string currencySymbol, string crossoverLabel, string dayLabel)
    {
        _data = data;
        _nameA = nameA;
        _nameB = nameB;
        _currency = currencySymbol;
        _crossoverLabel = crossoverLabel;
        _dayLabel = dayLabel;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent fill over the full bounds makes the whole element hit-testable, not just
        // the drawn strokes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        if (_data is null || ActualWidth < 160 || ActualHeight < 120)
        {
            return;
        }

        const double plotLeft = 64, plotTop = 34, plotRight = 20, plotBottom = 40;
        var plot = new Rect(plotLeft, plotTop, ActualWidth - plotLeft - plotRight, ActualHeight - plotTop - plotBottom);
        int days = _data.DaysInMonth;
        // Both series need at least one point here, because Max throws on an empty sequence.
        double maxCost = (double)Math.Max(_data.SeriesA.Max(p => p.Cost), _data.SeriesB.Max(p => p.Cost));
        // The floor of 1 keeps the argument positive so Log10 inside NiceStep is defined. For
        // example, a maxCost of 43 gives a raw step of 8.6, which rounds to a step of 10, and then
        // yMax = ceil(45.15 / 10) * 10 = 50.
        double step = NiceStep(Math.Max(maxCost, 1) / 5);
        double yMax = Math.Ceiling(Math.Max(maxCost, 1) * 1.05 / step) * step;

        // X maps a day offset from 0 to days across the plot width, so day 1 sits at offset 0.
        double X(double day) => plot.Left + day / days * plot.Width;
        double Y(double cost) => plot.Bottom - cost / yMax * plot.Height;

        // Gridlines + Y labels (cost), horizontal only.
        var gridPen = new Pen(GridBrush, 1);
        // The extra half step absorbs floating-point drift from repeated addition, so the top
        // gridline at yMax is not skipped.
        for (double value = 0; value <= yMax + step / 2; value += step)
        {
            // Rounding and then adding 0.5 centres the 1-pixel line on a device pixel so it
            // renders sharp.
            double y = Math.Round(Y(value)) + 0.5;
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            // A step below 1 (0.5, 0.2 …) needs as many decimals as the step has.
            FormattedText label = Text(value.ToString(step < 1 ? "N" + Math.Ceiling(-Math.Log10(step)) : "N0", CultureInfo.CurrentCulture) + " " + _currency, AxisBrush, 11);
            dc.DrawText(label, new Point(plot.Left - label.Width - 8, y - label.Height / 2));
        }

        // X axis + day labels (1, 5, 10, 15, 20, 25, last).
        var axisPen = new Pen(AxisBrush, 1);
        dc.DrawLine(axisPen, new Point(plot.Left, plot.Bottom + 0.5), new Point(plot.Right, plot.Bottom + 0.5));
        // In a 30-month-day month the labels read 1, 5, 10, 15, 20, 25, 30, each placed at the
        // start of its day through X(day - 1).
        int[] labelDays = { 1, 5, 10, 15, 20, 25, days };
        foreach (int day in labelDays)
        {
            double x = Math.Round(X(day - 1)) + 0.5;
            dc.DrawLine(axisPen, new Point(x, plot.Bottom), new Point(x, plot.Bottom + 4));
            FormattedText label = Text(day.ToString(CultureInfo.InvariantCulture) + ".", AxisBrush, 11);
            dc.DrawText(label, new Point(x - label.Width / 2, plot.Bottom + 6));
        }

        FormattedText dayLabel = Text(_dayLabel, AxisBrush, 11);
        dc.DrawText(dayLabel, new Point(plot.Right - dayLabel.Width, plot.Bottom + 22));

        // Crossover marker: vertical dashed line + label near the top.
        if (_data.CrossoverAt is { } crossover)
        {
            var month = new DateTime(_data.Year, _data.Month, 1);
            // The crossover becomes fractional days since midnight on the first, so the 3rd at
            // 12:00 maps to 2.5.
            double x = Math.Round(X((crossover - month).TotalDays)) + 0.5;
            var crossPen = new Pen(MarkBrush, 1) { DashStyle = new DashStyle([3, 3], 0) };
            dc.DrawLine(crossPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            FormattedText label = Text($"{_crossoverLabel} {crossover:dd.MM. HH:mm}", MarkBrush, 11);
            // The label is placed right of the line, pulled left if it would pass the plot's right
            // edge, but never left of the plot's left edge.
            double labelX = Math.Min(x + 6, plot.Right - label.Width);
            dc.DrawText(label, new Point(Math.Max(plot.Left, labelX), plot.Top + 2));
        }

        // Lines: tariff A solid, tariff B dashed (redundant dash).
        DrawSeries(dc, _data.SeriesA, new Pen(BrushA, 2.5), X, Y, days);
        // The dash keeps tariff B distinguishable from A even when the two colors look alike.
        DrawSeries(dc, _data.SeriesB, new Pen(BrushB, 2.5) { DashStyle = new DashStyle([4, 2], 0) }, X, Y, days);

        // Legend (top-left, above the plot).
        double legendX = plot.Left;
        // Each call returns the x just after its label, so the second entry starts 18 units
        // further right.
        legendX = DrawLegend(dc, legendX, 12, new Pen(BrushA, 2.5), _nameA);
        DrawLegend(dc, legendX + 18, 12, new Pen(BrushB, 2.5) { DashStyle = new DashStyle([4, 2], 0) }, _nameB);
    }

    /// <summary>
    /// Builds a step line: for each point it runs horizontally at the previous cost to this point's
    /// day, then vertically to the new cost. A final run holds the last cost out to day `days`. For
    /// example, points at (0, 0) and (3, 5) trace (0, 0) → (3, 0) → (3, 5) → (days, 5).
    /// </summary>
    private static void DrawSeries(DrawingContext dc, List<CostPoint> points, Pen pen, Func<double, double> x, Func<double, double> y, int days)
    {
        if (points.Count == 0)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new Point(x(points[0].Day), y((double)points[0].Cost)), isFilled: false, isClosed: false);
            for (int i = 1; i < points.Count; i++)
            {
                context.LineTo(new Point(x(points[i].Day), y((double)points[i - 1].Cost)), isStroked: true, isSmoothJoin: true);
                context.LineTo(new Point(x(points[i].Day), y((double)points[i].Cost)), isStroked: true, isSmoothJoin: true);
            }

            context.LineTo(new Point(x(days), y((double)points[points.Count - 1].Cost)), isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    private double DrawLegend(DrawingContext dc, double x, double y, Pen pen, string name)
    {
        dc.DrawLine(pen, new Point(x, y), new Point(x + 26, y));
        FormattedText label = Text(name, MarkBrush, 12);
        dc.DrawText(label, new Point(x + 32, y - label.Height / 2));
        return x + 32 + label.Width;
    }

    private FormattedText Text(string text, Brush brush, double size)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, dpi.PixelsPerDip);
    }

    private static readonly Typeface Face = new("Segoe UI");

    /// <summary>
    /// Callers pass at least 0.2 here. For that value, magnitude is 0.1 and fraction is 2, which
    /// gives a step of 0.2.
    /// </summary>
    private static double NiceStep(double raw)
    {
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double fraction = raw / magnitude;
        return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;
    }
}
