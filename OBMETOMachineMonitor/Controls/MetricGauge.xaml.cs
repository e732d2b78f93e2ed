/*
 * Draws a donut gauge entirely in code into named elements from the markup. Every dependency
 * property sends its changes through one callback, and Loaded and SizeChanged also call Redraw, so
 * all painting happens in that one method. Redraw copies the label, hint and unit text, builds the
 * full track arc, then sizes the value arc from Value divided by Maximum. It uses the accent brush
 * unless Maximum is near 100, in which case a three-step colour ramp replaces it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBMETO.MachineMonitor.Controls;

/// <summary>
/// Small donut metric: dark track, accent value arc, centered number + unit,
/// small uppercase label. Sweeps up to 240° starting at 210°,
/// redrawn in code whenever Value/Maximum/AccentBrush changes.
/// </summary>
public partial class MetricGauge : UserControl
{
    /// <summary>
    /// Null means no reading. Redraw shows UnavailableText for null, for NaN, or whenever Maximum
    /// is zero or negative.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double?), typeof(MetricGauge),
            new PropertyMetadata(null, OnVisualChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(MetricGauge),
            new PropertyMetadata(100d, OnVisualChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(MetricGauge),
            new PropertyMetadata("METRIC", OnVisualChanged));

    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(MetricGauge),
            new PropertyMetadata("%", OnVisualChanged));

    public static readonly DependencyProperty UnavailableTextProperty =
        DependencyProperty.Register(nameof(UnavailableText), typeof(string), typeof(MetricGauge),
            new PropertyMetadata("n/a", OnVisualChanged));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(MetricGauge),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)), OnVisualChanged));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(MetricGauge),
            new PropertyMetadata(string.Empty, OnVisualChanged));

    public MetricGauge()
    {
        InitializeComponent();
        Loaded += (_, _) => Redraw();
        SizeChanged += (_, _) => Redraw();
    }

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Unit { get => (string)GetValue(UnitProperty); set => SetValue(UnitProperty, value); }
    public string UnavailableText { get => (string)GetValue(UnavailableTextProperty); set => SetValue(UnavailableTextProperty, value); }
    public Brush AccentBrush { get => (Brush)GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MetricGauge gauge)
        {
            gauge.Redraw();
        }
    }

    private void Redraw()
    {
        // These fields are set by InitializeComponent. A property change that arrives before then
        // finds them null, so Redraw does nothing and the Loaded handler paints the gauge instead.
        if (TrackPath is null || ValuePath is null || ValueText is null)
        {
            return;
        }

        if (LabelText is not null)
        {
            LabelText.Text = Label?.ToUpperInvariant() ?? "";
        }
        if (HintText is not null)
        {
            HintText.Text = Hint ?? "";
        }
        if (UnitText is not null)
        {
            UnitText.Text = Unit ?? "";
        }
        // The accent brush is applied before the ramp below so the ramp can override it. A null
        // AccentBrush keeps whatever stroke was last set.
        if (AccentBrush is not null)
        {
            ValuePath.Stroke = AccentBrush;
        }

        // Track arc for the whole gauge.
        TrackPath.Data = Arc(50, 55, 36, 210, 240);

        if (Value is null || double.IsNaN(Value.Value) || Maximum <= 0)
        {
            ValueText.Text = UnavailableText;
            ValuePath.Data = Geometry.Empty;
            // Clearing the unit is undone on the next valid redraw, because the unit text is
            // rewritten from Unit on every pass.
            UnitText.Text = "";
            return;
        }

        // Overshoot is kept up to 125% for the number but capped at 100% for the arc. For example,
        // Value 130 with Maximum 100 gives a fraction of 1.3 clamped to 1.25, a full 240° arc, and
        // the displayed text "125".
        var fraction = Math.Clamp(Value.Value / Maximum, 0, 1.25);
        var shown = Math.Clamp(Value.Value, 0, Maximum * 1.25);
        // Values under 10 keep one decimal, so 7.46 shows as "7.5" while 42.6 shows as "43".
        ValueText.Text = shown >= 10 ? shown.ToString("0") : shown.ToString("0.0");
        ValuePath.Data = Arc(50, 55, 36, 210, 240 * Math.Clamp(fraction, 0, 1));

        // Gauges with a maximum around 100 use a threshold colour ramp;
        // all others keep the accent brush.
        if (Maximum is >= 90 and <= 110)
        {
            ValuePath.Stroke = fraction >= 0.75
                ? new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81))
                : fraction >= 0.50
                    ? new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B))
                    : new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
        }
    }

    private static Geometry Arc(double cx, double cy, double r, double startDeg, double sweepDeg)
    {
        // Tiny sweeps produce no geometry. For example, Value 0.1 of 100 gives 0.24° and draws no
        // arc.
        if (sweepDeg <= 0.5)
        {
            return Geometry.Empty;
        }

        // With WPF's y axis pointing down, angles increase clockwise on screen. The gauge's end
        // angle of 450° lands directly below the centre.
        Point Polar(double deg)
        {
            var rad = deg * Math.PI / 180;
            return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
        }

        var start = Polar(startDeg);
        var end = Polar(startDeg + sweepDeg);
        var figure = new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            Segments =
            {
                new ArcSegment
                {
                    Point = end,
                    Size = new Size(r, r),
                    IsLargeArc = sweepDeg > 180,
                    SweepDirection = SweepDirection.Clockwise
                }
            }
        };

        return new PathGeometry(new[] { figure });
    }
}
