using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneTia.UI;

/// <summary>
/// The design's plate: a decorator like a Border whose top-left and bottom-right corners are cut
/// at 45°. <see cref="Fill"/> paints the inside, <see cref="Edge"/> draws the one-pixel outline,
/// and <see cref="Padding"/> (animatable, as the engine plates morph it) spaces the child from
/// the outline.
/// </summary>
public class CutPlate : Decorator
{
    private const double EdgeThickness = 1.0;

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(CutPlate),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty EdgeProperty = DependencyProperty.Register(
        nameof(Edge), typeof(Brush), typeof(CutPlate),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PaddingProperty = Border.PaddingProperty.AddOwner(
        typeof(CutPlate),
        new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Length of each cut corner's sides, in device-independent pixels.</summary>
    private const double Cut = 10.0;

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public Brush? Edge
    {
        get => (Brush?)GetValue(EdgeProperty);
        set => SetValue(EdgeProperty, value);
    }

    public Thickness Padding
    {
        get => (Thickness)GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        Size chrome = ChromeSize();
        if (Child is null) return chrome;
        Child.Measure(new Size(
            Math.Max(0, constraint.Width - chrome.Width),
            Math.Max(0, constraint.Height - chrome.Height)));
        return new Size(Child.DesiredSize.Width + chrome.Width, Child.DesiredSize.Height + chrome.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child is not null)
        {
            Thickness p = Padding;
            Size chrome = ChromeSize();
            Child.Arrange(new Rect(
                p.Left + EdgeThickness,
                p.Top + EdgeThickness,
                Math.Max(0, arrangeSize.Width - chrome.Width),
                Math.Max(0, arrangeSize.Height - chrome.Height)));
        }
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // The outline runs through the middle of the edge pixels, so it stays crisp and inside.
        double half = EdgeThickness / 2;
        double cut = Math.Min(Cut, Math.Min(w, h) / 2);
        var geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            g.BeginFigure(new Point(half + cut, half), isFilled: true, isClosed: true);
            g.LineTo(new Point(w - half, half), true, false);
            g.LineTo(new Point(w - half, h - half - cut), true, false);
            g.LineTo(new Point(w - half - cut, h - half), true, false);
            g.LineTo(new Point(half, h - half), true, false);
            g.LineTo(new Point(half, half + cut), true, false);
        }
        geometry.Freeze();
        Pen? pen = Edge is null ? null : new Pen(Edge, EdgeThickness);
        dc.DrawGeometry(Fill, pen, geometry);
    }

    private Size ChromeSize()
    {
        Thickness p = Padding;
        return new Size(
            p.Left + p.Right + 2 * EdgeThickness,
            p.Top + p.Bottom + 2 * EdgeThickness);
    }
}
