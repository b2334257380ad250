/*
 * Keeps a label, a colour swatch and a hex text box in step through two dependency properties.
 * Typing in the box writes Hex and repaints the swatch. A Hex change from a binding copies the
 * value into the box only when it differs, which stops the TextChanged handler and OnHexChanged
 * from feeding each other without end, and then repaints the swatch. Colour text that
 * ColorConverter cannot parse leaves the last swatch colour in place.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kuaipopup.Controls;

/// <summary>
/// "标签 + 色块预览 + HEX 输入框" 联动的颜色字段控件。
/// </summary>
public partial class ColorField : System.Windows.Controls.UserControl
{
    /// <summary>标签文字，如 "背景色"。</summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ColorField),
            new PropertyMetadata("", OnLabelChanged));

    /// <summary>当前 HEX 值，如 "#FFFFFF"。</summary>
    public static readonly DependencyProperty HexProperty =
        DependencyProperty.Register(nameof(Hex), typeof(string), typeof(ColorField),
            new FrameworkPropertyMetadata("#FFFFFF",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnHexChanged));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Hex
    {
        get => (string)GetValue(HexProperty);
        set => SetValue(HexProperty, value);
    }

    /// <summary>用户手动修改 HEX 框时触发，方便上层刷新预览。</summary>
    public event EventHandler? HexChangedByUser;

    public ColorField()
    {
        InitializeComponent();
        HexBox.TextChanged += (_, _) =>
        {
            // Hex binds two-way by default, so this pushes the typed text out to the bound source.
            // It then re-enters OnHexChanged, whose equality check keeps it from rewriting the
            // box.
            Hex = HexBox.Text;
            UpdateSwatch(HexBox.Text);
            HexChangedByUser?.Invoke(this, EventArgs.Empty);
        };
    }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (ColorField)d;
        ctrl.LabelText.Text = (string)e.NewValue;
    }

    private static void OnHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (ColorField)d;
        var newHex = (string)e.NewValue;
        // Assigning only when the text differs stops the write from raising TextChanged again with
        // the same value.
        if (ctrl.HexBox.Text != newHex)
            ctrl.HexBox.Text = newHex;
        ctrl.UpdateSwatch(newHex);
    }

    private void UpdateSwatch(string hex)
    {
        try
        {
            // A half-typed value that does not parse throws here and is swallowed by the catch, so
            // the swatch keeps its last valid colour.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            Swatch.Background = new System.Windows.Media.SolidColorBrush(color);
        }
        catch
        {
            // 无法解析的颜色则保持原背景不变
        }
    }
}
