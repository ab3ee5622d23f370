/*
 * Draws a tilted, extruded pie chart by hand in OnRender. SetData stores the positive slices,
 * title, value formatter and empty-state text, then asks for a redraw. OnRender draws the title,
 * then either a centred empty message or the pie on the left with a legend on the right. The pie
 * is painted in two passes over one shared list of slice angles: first the side bands along the
 * front edge, then the top wedges over them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvChargeTracker.Wpf.Controls;

/// <summary>
/// Pie chart with a tilted, extruded—three-dimensional—look (slice thickness gives it
/// depth), drawn directly from a handful of shapes instead of WPF's chart controls,
/// so it stays light and can track the light/dark theme.
/// </summary>
public class PieChart3D : FrameworkElement
{
    private IReadOnlyList<PieSlice> _slices = Array.Empty<PieSlice>();
    private string _title = "";
    private string _emptyText = "";
    private Func<double, string> _format = v => v.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Updates the slices and requests a redraw.</summary>
    public void SetData(IReadOnlyList<PieSlice> slices, string title,
                        Func<double, string> format, string emptyText)
    {
        // Zero and negative values are dropped, so they get no angle, legend row or share of the
        // total; if every value is filtered out, the empty text is shown instead.
        _slices = slices.Where(s => s.Value > 0).ToList();
        _title = title;
        _format = format;
        _emptyText = emptyText;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent fill over the whole bounds makes the entire element hit-testable, not just
        // the painted shapes.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        Brush text = ChartDrawing.Themed(this, "AppTextBrush");
        Brush muted = ChartDrawing.Themed(this, "AppMutedBrush");
        Brush card = ChartDrawing.Themed(this, "AppCardBrush");
        if (ActualWidth < 180 || ActualHeight < 110) return;

        // Title bar.
        FormattedText title = ChartDrawing.Text(this, _title, text, 13, true);
        title.MaxTextWidth = Math.Max(40, ActualWidth - 8);
        title.MaxLineCount = 1;
        title.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(title, new Point(4, 0));
        // Everything below the title is laid out from this y offset.
        double top = title.Height + 8;

        double total = _slices.Sum(s => s.Value);
        if (total <= 0)
        {
            FormattedText empty = ChartDrawing.Text(this, _emptyText, muted, 13, false);
            dc.DrawText(empty, new Point((ActualWidth - empty.Width) / 2,
                                         top + (ActualHeight - top - empty.Height) / 2));
            return;
        }

        // Pie on the left, legend on the right.
        double legendWidth = Math.Min(Math.Max(ActualWidth * 0.46, 170), ActualWidth - 130);
        // Example: at width 400 the legend is min(max(184, 170), 270) = 184 wide, leaving 400 −
        // 184 − 12 = 204 for the pie.
        double pieArea = ActualWidth - legendWidth - 12;
        double height = ActualHeight - top - 6;

        // The horizontal radius fits both half the pie area and the height, but never drops below
        // 30. With pieArea 204 and height 200, rx = min(96, 151.5) = 96, giving ry ≈ 53.8 and
        // depth 19.2.
        double rx = Math.Max(30, Math.Min(pieArea / 2 - 6, height / 1.32));
        double ry = rx * 0.56;
        double depth = rx * 0.20;
        double cx = 6 + pieArea / 2;
        // The centre is raised by half the depth so the extruded band still fits inside the
        // height.
        double cy = top + (height - depth) / 2;

        // Pre-compute the slice angles.
        var angles = new List<(PieSlice S, double A0, double A1)>();
        // Angle −π/2 is the top of the ellipse, because screen y points down; angles then grow
        // clockwise on screen.
        double angle = -Math.PI / 2;
        foreach (PieSlice s in _slices)
        {
            // Each sweep is proportional to the slice's value: values 1 and 3 give π/2 and 3π/2.
            double sweep = 2 * Math.PI * s.Value / total;
            angles.Add((s, angle, angle + sweep));
            angle += sweep;
        }

        var rim = new Pen(card, 1.5);
        // Maps an angle to a point on the ellipse rim; drop moves the point down, which traces the
        // lower edge of the band.
        Point Rim(double a0, double drop = 0, double scale = 1) =>
            new(cx + rx * scale * Math.Cos(a0), cy + ry * scale * Math.Sin(a0) + drop);
        Size radius = new(rx, ry);

        // Pass 1 — the band sides under the front edge of each slice, giving the
        // extrusion its visible thickness.
        foreach ((PieSlice slice, double a0, double a1) in angles)
        {
            // Angles 0 to π form the lower, front half of the ellipse, the only part where the
            // band is visible; each slice is clipped to that range.
            double s0 = Math.Max(a0, 0), s1 = Math.Min(a1, Math.PI); // front half only
            // Slices with no front part, or only a sliver, get no band.
            if (s1 - s0 < 0.0005) continue;

            var side = new StreamGeometry();
            using (StreamGeometryContext g = side.Open())
            {
                g.BeginFigure(Rim(s0), true, true);
                g.ArcTo(Rim(s1), radius, 0, false, SweepDirection.Clockwise, true, false);
                g.LineTo(Rim(s1, depth), true, false);
                g.ArcTo(Rim(s0, depth), radius, 0, false, SweepDirection.Counterclockwise, true, false);
            }
            side.Freeze();

            Color color = ChartDrawing.SeriesColor(this, slice.ColorSlot);
            // The band uses a darker shade of the slice colour so it reads as the shadowed side.
            dc.DrawGeometry(ChartDrawing.Solid(ChartDrawing.Shade(color, -0.34)), rim, side);
        }

        // Pass 2 — the top surfaces in order, last slice on top, so neighbouring slices
        // wedge in front of each other like the pieces of a pie.
        foreach ((PieSlice slice, double a0, double a1) in angles)
        {
            Color color = ChartDrawing.SeriesColor(this, slice.ColorSlot);
            var top3d = new LinearGradientBrush(
                ChartDrawing.Shade(color, 0.14), ChartDrawing.Shade(color, -0.06),
                new Point(0, 0), new Point(0, 1));

            // A single slice covering the full circle would start and end its arc at the same
            // point and draw nothing, so it is drawn as an ellipse instead.
            if (a1 - a0 >= 2 * Math.PI - 0.0005)
            {
                dc.DrawEllipse(top3d, rim, new Point(cx, cy), rx, ry);
                continue;
            }

            var wedge = new StreamGeometry();
            using (StreamGeometryContext g = wedge.Open())
            {
                g.BeginFigure(new Point(cx, cy), true, true);
                g.LineTo(Rim(a0), true, false);
                // The large-arc flag makes slices wider than half the pie take the long way round.
                g.ArcTo(Rim(a1), radius, 0, (a1 - a0) > Math.PI, SweepDirection.Clockwise, true, false);
            }
            wedge.Freeze();
            dc.DrawGeometry(top3d, rim, wedge);
        }

        // Legend.
        double rowHeight = Math.Min(22, Math.Max(15, (height - 4) / Math.Max(1, angles.Count)));
        int legFont = rowHeight >= 20 ? 12 : 11;
        double lx = ActualWidth - legendWidth;
        // The legend rows are centred vertically; when they are taller than the space, they start
        // at the top.
        double ly = top + Math.Max(0, (height - rowHeight * angles.Count) / 2);

        foreach ((PieSlice s, double _, double _) in angles)
        {
            Color color = ChartDrawing.SeriesColor(this, s.ColorSlot);
            dc.DrawRoundedRectangle(ChartDrawing.Solid(color), null,
                new Rect(lx, ly + (rowHeight - 10) / 2, 10, 10), 2, 2);

            double share = s.Value / total;
            FormattedText value = ChartDrawing.Text(
                this, _format(s.Value) + "  ·  " + share.ToString("P0", CultureInfo.CurrentCulture),
                muted, legFont, false);
            // The value text is measured and right-aligned first, so the label can be sized to fit
            // the space left.
            dc.DrawText(value, new Point(ActualWidth - value.Width - 2, ly + (rowHeight - value.Height) / 2));

            FormattedText label = ChartDrawing.Text(this, s.Label, text, legFont, false);
            // The label width is the legend width minus the swatch column (16), the value width
            // and a 12 gap, but at least 20.
            label.MaxTextWidth = Math.Max(20, legendWidth - 16 - value.Width - 12);
            label.MaxLineCount = 1;
            label.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(label, new Point(lx + 16, ly + (rowHeight - label.Height) / 2));

            ly += rowHeight;
        }
    }
}
