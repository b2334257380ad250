/*
 * Integer stepper whose minus and plus buttons move Value by Step and clamp it to Min and Max. Any
 * change to Value, from a button or a binding, refreshes the text and raises ValueChanged.
 */
using System;
using System.Windows;

namespace Kuaipopup.Controls;

/// <summary>
/// 微调按钮式数字步进器（替代 NumericUpDown）。
/// </summary>
public partial class NumberStepper : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(int), typeof(NumberStepper),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged));

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Min { get; set; }
    public int Max { get; set; } = 999;
    public int Step { get; set; } = 1;

    public event EventHandler? ValueChanged;

    public NumberStepper()
    {
        InitializeComponent();
        // Clamping happens only on clicks, e.g. Min 0, Step 5, Value 3 gives 0 on minus. A value
        // set directly or through a binding is shown as given.
        MinusBtn.Click += (_, _) => Value = Math.Max(Min, Value - Step);
        PlusBtn.Click += (_, _) => Value = Math.Min(Max, Value + Step);
        // The default of 0 raises no property-changed callback, so the text is filled in once
        // here.
        ValueText.Text = Value.ToString();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (NumberStepper)d;
        ctrl.ValueText.Text = ctrl.Value.ToString();
        ctrl.ValueChanged?.Invoke(ctrl, EventArgs.Empty);
    }
}
