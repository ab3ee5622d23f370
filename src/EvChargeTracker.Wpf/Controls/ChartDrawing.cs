using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvChargeTracker.Wpf.Controls;

/// <summary>Shared, theme-aware drawing primitives for the hand-rendered charts, kept in
/// <see cref="DrawingContext"/> form (no real UIElements).</summary>
internal static class ChartDrawing
{
    /// <summary>
    /// Slots 0 to 7 map to AppSeries1Brush through AppSeries8Brush; any other slot, negative
    /// included, uses AppSeriesOtherBrush.
    /// </summary>
    public const int SeriesSlots = 8; // AppSeries1..8; slot 8+ (AppSeriesOther) is the overflow catchall.

    /// <summary>
    /// A missing or non-brush resource falls back to gray instead of throwing, so drawing still
    /// works without a theme.
    /// </summary>
    public static Brush Themed(FrameworkElement element, string key)
        => element.TryFindResource(key) as Brush ?? Brushes.Gray;

    public static Color SeriesColor(FrameworkElement element, int slot)
    {
        string key = slot is >= 0 and < SeriesSlots ? $"AppSeries{slot + 1}Brush" : "AppSeriesOtherBrush";
        return (element.TryFindResource(key) as SolidColorBrush)?.Color ?? Colors.Gray;
    }

    /// <summary>Linear blend toward white (factor &gt; 0) or toward black (factor &lt; 0).</summary>
    public static Color Shade(Color color, double factor)
    {
        // Factor is expected in -1..1; for example channel 100 with 0.38 gives round(100 + 155 *
        // 0.38) = 159, and with -0.32 gives 68.
        byte Mix(byte channel) => factor >= 0
            ? (byte)Math.Round(channel + (255 - channel) * factor)
            : (byte)Math.Round(channel * (1 + factor));
        return Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));
    }

    public static Brush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable, so WPF can share them without tracking changes.
        brush.Freeze();
        return brush;
    }

    public static FormattedText Text(Visual visual, string text, Brush brush, double size, bool bold = false)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(visual);
        return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            bold ? BoldFace : Face, size, brush, dpi.PixelsPerDip);
    }

    /// <summary>Round data-unit step: 1, 2 or 5 times a power of ten, the smallest at least as large as <paramref name="raw"/>.</summary>
    public static double NiceStep(double raw)
    {
        // Zero, negative or NaN-free degenerate input gets a step of 1, which keeps Log10 from
        // returning negative infinity.
        if (raw <= 0)
        {
            return 1;
        }

        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double fraction = raw / magnitude;
        // For example raw 37 gives magnitude 10 and fraction 3.7, which rounds up to 5, so the
        // step is 50.
        return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * magnitude;
    }

    public static Geometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            // Needs at least one point; the figure is closed, so the last point connects back to
            // the first.
            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            for (int i = 1; i < points.Length; i++)
            {
                context.LineTo(points[i], isStroked: true, isSmoothJoin: false);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface BoldFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
}
