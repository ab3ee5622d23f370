using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvChargeTracker.Wpf.Controls;

/// <summary>
/// One bar per entry, in display order; Value is in the unit passed to SetData, and values at or
/// below zero draw no bar but still keep their slot and label.
/// </summary>
public record BarValue(string Label, double Value);

/// <summary>
/// Simple bar column chart drawn with a 3D/isometric look: the front faces stay a classic vertical bar chart,
/// while every bar gets a parallelogram top face and a parallelogram side face receding up-right. The shared
/// back/bottom axes form the 3D shell itself (no extra side/ceiling panels), so nothing spills around. Nothing
/// animated.
/// </summary>
public class BarChart3D : FrameworkElement
{
    private IReadOnlyList<BarValue> _bars = Array.Empty<BarValue>();
    private string _unit = "";
    private string _emptyText = "";

    // Constant isometric receding offset: up-right to suggest depth, no perspective.
    private const double DepthX = 14;
    private const double DepthY = 9;

    /// <summary>
    /// Replaces the whole data set and requests a repaint; the list is kept by reference, not
    /// copied, so changing it later only shows on the next render.
    /// </summary>
    public void SetData(IReadOnlyList<BarValue> bars, string unit, string emptyText)
    {
        _bars = bars;
        _unit = unit;
        _emptyText = emptyText;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Fills the full area with a transparent brush so the element is hit-testable even where
        // nothing else is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        Brush textBrush = ChartDrawing.Themed(this, "AppTextBrush");
        Brush mutedBrush = ChartDrawing.Themed(this, "AppMutedBrush");
        Brush gridBrush = ChartDrawing.Themed(this, "AppChartGridBrush");
        Brush soft = ChartDrawing.Themed(this, "AppSoftBrush");

        // Below this size the fixed paddings would leave no usable plot, so nothing but the
        // transparent fill is drawn.
        if (ActualWidth < 200 || ActualHeight < 140)
        {
            return;
        }

        // An all-zero or all-negative set also counts as empty; this also keeps max above zero so
        // yMax never becomes zero below.
        if (_bars.Count == 0 || _bars.All(b => b.Value <= 0))
        {
            FormattedText empty = ChartDrawing.Text(this, _emptyText, mutedBrush, 13);
            dc.DrawText(empty, new Point((ActualWidth - empty.Width) / 2, (ActualHeight - empty.Height) / 2));
            return;
        }

        // Plot rectangle of the front faces. Column reserved on the right (DepthX) so the rearmost bar's
        // top face (its far corner is offset back by Depth) right edge lands inside the padded area → nothing spills.
        const double TopPad = 35;      // room above for value labels + 3D ceiling edge headroom
        const double BottomPad = 34;   // category labels below the axis line
        const double RightPad = 16;    // breathing room between the ceiling edge and the panel border
        // Right and bottom lose DepthX and DepthY so the receding faces of the last bar and the
        // floor stay inside the control.
        Rect plot = new(76, TopPad, ActualWidth - 76 - RightPad - DepthX, ActualHeight - 26 - BottomPad - DepthY);
        double max = _bars.Max(b => b.Value);
        double step = ChartDrawing.NiceStep(max / 4);
        // Headroom of 8% above the tallest bar, rounded up to a whole step; for example max 37
        // gives step 10 and yMax ceil(39.96 / 10) * 10 = 40.
        double yMax = Math.Ceiling(max * 1.08 / step) * step;

        double Y(double value) => plot.Bottom - value / yMax * plot.Height;

        // Floor plane: closing edge back along the receding direction + bottom back edge.
        dc.DrawGeometry(soft, null, ChartDrawing.Polygon(
            new Point(plot.Left, plot.Bottom),
            new Point(plot.Right, plot.Bottom),
            new Point(plot.Right + DepthX, plot.Bottom - DepthY),
            new Point(plot.Left + DepthX, plot.Bottom - DepthY)));

        // Every value level gets a short leg receding from the left axis and a horizontal edge along the back wall,
        // plus its value label left of the plot.
        var cage = new Pen(gridBrush, 1);
        // Adding half a step to the limit absorbs floating-point drift so the top level at yMax is
        // not skipped.
        for (double value = 0; value <= yMax + step / 2; value += step)
        {
            // Rounding and then adding 0.5 centres a 1 px line on a device pixel so it renders
            // sharp instead of blurred across two rows.
            double y = Math.Round(Y(value)) + 0.5;
            dc.DrawLine(cage, new Point(plot.Left, y), new Point(plot.Left + DepthX, y - DepthY));          // parallelogram side-flip leg
            dc.DrawLine(cage, new Point(plot.Left + DepthX, y - DepthY), new Point(plot.Right + DepthX, y - DepthY)); // back-wall bottom edge
            // A step below 1 (0.5, 0.2, 0.05 …) needs as many decimals as the step has.
            FormattedText label = ChartDrawing.Text(this, (value.ToString(step < 1 ? "N" + Math.Ceiling(-Math.Log10(step)) : "N0", CultureInfo.CurrentCulture) + " " + _unit).Trim(), mutedBrush, 11);
            dc.DrawText(label, new Point(plot.Left - label.Width - 8, y - label.Height / 2));
        }

        Color color = ChartDrawing.SeriesColor(this, 0);
        Brush top = ChartDrawing.Solid(ChartDrawing.Shade(color, 0.38));
        Brush side = ChartDrawing.Solid(ChartDrawing.Shade(color, -0.32));
        var front = new LinearGradientBrush(ChartDrawing.Shade(color, 0.12), ChartDrawing.Shade(color, -0.08),
            new Point(0, 0), new Point(1, 0));

        double slot = plot.Width / _bars.Count;
        double barWidth = Math.Min(slot * 0.62, 64);
        double longestLabel = _bars.Max(b => ChartDrawing.Text(this, b.Label, mutedBrush, 11).Width);
        // Show every stride-th category label so labels don't overlap; for example a 60 px label
        // in 25 px slots gives ceil(70 / 25) = 3.
        int stride = Math.Max(1, (int)Math.Ceiling((longestLabel + 10) / slot));
        // Value labels above bars are only drawn when slots are wide enough to keep them from
        // colliding.
        bool inBarLabels = slot >= 46;

        for (int i = 0; i < _bars.Count; i++)
        {
            BarValue bar = _bars[i];
            double x = plot.Left + slot * i + (slot - barWidth) / 2;
            double valueTop = Y(Math.Max(bar.Value, 0));

            if (bar.Value > 0)
            {
                // Side face first so the front face + outline sit on top where they overlap.
                dc.DrawGeometry(side, null, ChartDrawing.Polygon(
                    new Point(x + barWidth, valueTop),
                    new Point(x + barWidth + DepthX, valueTop - DepthY),
                    new Point(x + barWidth + DepthX, plot.Bottom - DepthY),
                    new Point(x + barWidth, plot.Bottom)));
                // The front face is drawn after the side face and before the top face, so each
                // later face covers the shared edges of the earlier ones.
                dc.DrawRectangle(front, null, new Rect(x, valueTop, barWidth, plot.Bottom - valueTop));
                dc.DrawGeometry(top, null, ChartDrawing.Polygon(
                    new Point(x, valueTop),
                    new Point(x + barWidth, valueTop),
                    new Point(x + barWidth + DepthX, valueTop - DepthY),
                    new Point(x + DepthX, valueTop - DepthY)));

                if (inBarLabels)
                {
                    FormattedText value = ChartDrawing.Text(this, bar.Value.ToString("N2", CultureInfo.CurrentCulture), textBrush, 11);
                    double labelX = x + (barWidth + DepthX - value.Width) / 2; // centre on front+side, nudged up-right
                    dc.DrawText(value, new Point(labelX, valueTop - DepthY - value.Height - 2));
                }
            }

            // Counting from the last bar guarantees the newest category always keeps its label
            // when labels are thinned.
            if ((_bars.Count - 1 - i) % stride == 0)
            {
                FormattedText category = ChartDrawing.Text(this, bar.Label, mutedBrush, 11);
                dc.DrawText(category, new Point(x + (barWidth - category.Width) / 2, plot.Bottom + 8));
            }
        }

        // Baseline on top of everything.
        dc.DrawLine(new Pen(mutedBrush, 1), new Point(plot.Left, plot.Bottom + 0.5), new Point(plot.Right, plot.Bottom + 0.5));
    }
}
