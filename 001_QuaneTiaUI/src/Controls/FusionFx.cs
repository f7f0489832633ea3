using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaneTia.UI;

/// <summary>
/// The one-shot flash played where the two engine plates fuse when the ATK engine is switched
/// on: a glow bursts from the centre and a bright seam runs out along the join, both fading out.
/// Draws nothing at rest and never takes the mouse.
/// </summary>
public class FusionFx : FrameworkElement
{
    private static readonly Duration PlayDuration = new(TimeSpan.FromMilliseconds(650));

    /// <summary>The colour of the flash.</summary>
    private static readonly Color Stroke = Color.FromRgb(0xB3, 0x8C, 0xFF);

    /// <summary>0 = nothing shown, then the flash grows and fades until 1.</summary>
    private static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        "Progress", typeof(double), typeof(FusionFx),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public FusionFx()
    {
        IsHitTestVisible = false;
    }

    /// <summary>Plays the flash once; a second call restarts it.</summary>
    public void Play()
    {
        // FillBehavior.Stop drops the animated value at the end, so Progress falls back to 0 and
        // nothing stays drawn.
        var animation = new DoubleAnimation(0.0, 1.0, PlayDuration)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        BeginAnimation(ProgressProperty, animation);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double t = (double)GetValue(ProgressProperty);
        double w = ActualWidth, h = ActualHeight;
        if (t <= 0 || t >= 1 || w <= 0 || h <= 0) return;
        Color color = Stroke;
        var centre = new Point(w / 2, h / 2);
        double fade = 1 - t;

        // The glow: a radial burst growing to the element's size.
        var glow = new RadialGradientBrush(
            Color.FromArgb((byte)(200 * fade), color.R, color.G, color.B),
            Color.FromArgb(0, color.R, color.G, color.B));
        glow.Freeze();
        double radius = Math.Max(w, h) / 2 * (0.2 + 0.8 * t);
        dc.DrawEllipse(glow, null, centre, radius, radius * h / Math.Max(w, h) + 1);

        // The seam: a vertical line at the join, brightest at first, stretching to full height.
        var seam = new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * fade), 255, 255, 255)), 2);
        seam.Freeze();
        double reach = h / 2 * Math.Min(1, 2 * t);
        dc.DrawLine(seam, new Point(centre.X, centre.Y - reach), new Point(centre.X, centre.Y + reach));

        // The ring: a thin outline running out ahead of the glow.
        var ring = new Pen(new SolidColorBrush(Color.FromArgb((byte)(180 * fade), color.R, color.G, color.B)), 1.5);
        ring.Freeze();
        dc.DrawEllipse(null, ring, centre, radius * 1.1, radius * 1.1 * h / Math.Max(w, h));
    }
}
