/*
 * A round gauge for the dashboard: a 270-degree track with an arc in the accent colour whose
 * length follows Value (0 to 100), a large value text in the middle and a label and detail line
 * beneath. Like the OSD and pet windows, it builds its content in code, and every setter redraws
 * what it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DiskForgeUltimate;

public sealed class RadialGauge : UserControl
{
    private const double Diameter = 140, Radius = 58, StartAngle = 135, FullSweep = 270;
    private readonly Path _arc = Ring(new SolidColorBrush(Color.FromRgb(45,226,230)));
    private readonly TextBlock _value = new() { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _label = new() { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(138,155,176)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,4,0,0) };
    private readonly TextBlock _detail = new() { FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private double _gaugeValue;
    private string _valueText = "";

    public RadialGauge()
    {
        var track = Ring(new SolidColorBrush(Color.FromRgb(31,46,66)));
        track.Data = Arc(FullSweep);
        Content = new StackPanel { Margin = new Thickness(8), Children = { new Grid { Width = Diameter, Height = Diameter, Children = { track, _arc, _value } }, _label, _detail } };
        Redraw();
    }

    /// <summary>
    /// Clamped to 0–100; 50 draws half of the track.
    /// </summary>
    public double Value { get => _gaugeValue; set { _gaugeValue = Math.Clamp(value, 0, 100); Redraw(); } }
    /// <summary>
    /// Empty text shows Value as a whole percent instead.
    /// </summary>
    public string ValueText { get => _valueText; set { _valueText = value ?? ""; Redraw(); } }
    public string Label { get => _label.Text; set => _label.Text = value; }
    public string Detail { get => _detail.Text; set => _detail.Text = value; }
    public Brush Accent { get => _arc.Stroke; set => _arc.Stroke = value; }

    private void Redraw()
    {
        _arc.Data = Arc(FullSweep * _gaugeValue / 100);
        _value.Text = _valueText.Length > 0 ? _valueText : $"{_gaugeValue:0}%";
    }

    private static Path Ring(Brush stroke) => new() { StrokeThickness = 10, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = stroke };

    /// <summary>
    /// Angles run clockwise from the right, so the track starts at the lower left (135°) and ends
    /// at the lower right.
    /// </summary>
    private static Geometry Arc(double sweep)
    {
        if (sweep <= 0) return Geometry.Empty;
        static Point At(double degrees) { var r = degrees * Math.PI / 180; return new Point(Diameter / 2 + Radius * Math.Cos(r), Diameter / 2 + Radius * Math.Sin(r)); }
        var figure = new PathFigure { StartPoint = At(StartAngle), IsFilled = false };
        figure.Segments.Add(new ArcSegment(At(StartAngle + sweep), new Size(Radius, Radius), 0, sweep > 180, SweepDirection.Clockwise, true));
        return new PathGeometry([figure]);
    }
}
