using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI.Overlay;

/// <summary>
/// The mini overlay shown over the game: a small frameless, always-on-top panel with the active
/// profile's name and the left / right output levels. It never takes the focus when shown, so
/// the game keeps the keyboard; it can be dragged with the mouse.
/// </summary>
public sealed class OverlayWindow : Window
{
    private const double BarWidth = 140;

    private readonly TextBlock _profileText = new()
    {
        Foreground = Brushes.White,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 6),
    };
    private readonly ScaleTransform _leftScale = new(0, 1);
    private readonly ScaleTransform _rightScale = new(0, 1);
    private string _profileName = string.Empty;

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = 20;
        Top = 20;

        var panel = new StackPanel();
        panel.Children.Add(_profileText);
        panel.Children.Add(LevelBar(_leftScale));
        panel.Children.Add(LevelBar(_rightScale));
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x10, 0x0E, 0x18)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x8B, 0x5C, 0xF6)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
            Child = panel,
        };

        MouseLeftButtonDown += (_, _) => DragMove();
        // The profile line is prefixed by the localized label, so it follows a language switch.
        PropertyChangedEventHandler onLanguage = (_, _) => RefreshProfileText();
        LocalizationManager.Instance.PropertyChanged += onLanguage;
        Closed += (_, _) => LocalizationManager.Instance.PropertyChanged -= onLanguage;
        RefreshProfileText();
    }

    /// <summary>Shows the output levels: linear 0..1, [0] = left, [1] = right (a single value feeds both).</summary>
    public void UpdateLevels(float[] levels)
    {
        float left = levels.Length > 0 ? levels[0] : 0f;
        float right = levels.Length > 1 ? levels[1] : left;
        _leftScale.ScaleX = Math.Clamp(left, 0f, 1f);
        _rightScale.ScaleX = Math.Clamp(right, 0f, 1f);
    }

    /// <summary>Shows the name of the profile now in use.</summary>
    public void SetActiveProfile(string name)
    {
        _profileName = name;
        RefreshProfileText();
    }

    private void RefreshProfileText() =>
        _profileText.Text = $"{LocalizationManager.Instance["ProfileLabel"]} {_profileName}";

    private static FrameworkElement LevelBar(ScaleTransform scale) => new Grid
    {
        Width = BarWidth,
        Height = 5,
        Margin = new Thickness(0, 2, 0, 2),
        Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
        Children =
        {
            new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)),
                RenderTransform = scale,
            },
        },
    };
}
