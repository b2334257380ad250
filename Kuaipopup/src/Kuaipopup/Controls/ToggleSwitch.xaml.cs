/*
 * A two-state switch whose IsChecked flips on each left-button release and binds two-way by
 * default. On every change of that value it recolors the track, slides the thumb and raises
 * Toggled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Kuaipopup.Controls;

/// <summary>开关：点击切换，轨道变色 + 滑块滑动。</summary>
public partial class ToggleSwitch : UserControl
{
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCheckedChanged));

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public event System.EventHandler? Toggled;

    public ToggleSwitch()
    {
        InitializeComponent();
        MouseLeftButtonUp += (_, _) => IsChecked = !IsChecked;
    }

    /// <summary>
    /// WPF calls this only when the value really changes. So Toggled fires for clicks, bindings and
    /// code alike, but not for the initial false default.
    /// </summary>
    private static void OnCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ToggleSwitch)d;
        bool on = (bool)e.NewValue;
        c.Track.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(on ? "#2563EB" : "#CBD5E1"));
        // When on, 46 - 20 - 3 = 23 leaves the thumb 3 units from the right edge. When off, it
        // slides back to 3.
        var anim = new DoubleAnimation(on ? 23 : 3, System.TimeSpan.FromMilliseconds(130)); // Track 46宽 - Thumb 20宽 - 3边距
        c.ThumbShift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        c.Toggled?.Invoke(c, System.EventArgs.Empty);
    }
}
