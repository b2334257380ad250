/*
 * Fills a popup card's text blocks and frame from an order and the style settings, and passes
 * clicks on the card on as the parameterless Clicked event. Render sets every line's text, color
 * and visibility. ShowSessionExpired changes only the shop line and hides the three optional
 * lines, so the label, keyword and colors from the last Render stay on screen. Every color goes
 * through Brush, so a bad color string shows gray instead of throwing.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Kuaipopup.Models;

namespace Kuaipopup.Controls;

/// <summary>弹窗卡片：按设置渲染标签/店铺名/关键词/金额/状态/备注。点击时触发 Clicked。</summary>
public partial class PopupCard : UserControl
{
    public event Action? Clicked;

    public PopupCard() => InitializeComponent();

    public void Render(string label, string kw, OrderInfo? o, Settings settings)
    {
        var s = settings.Style;
        LabelText.Text = label;
        LabelText.Foreground = Brush(s.LabelColor);
        LabelText.FontSize = s.FontSizeLabel;

        // With no order, the shop line shows a fixed placeholder instead of staying blank.
        ShopText.Text = o?.ShopName ?? "未查询到店铺";
        ShopText.Foreground = Brush(s.MainColor);
        ShopText.FontSize = s.FontSizeMain;

        KwText.Text = kw;
        KwText.Foreground = Brush(s.KwColor);
        KwText.FontSize = s.FontSizeKw;

        // The amount line shows only when ShowAmount is on and an order exists. With no order, its
        // text and color keep what the previous render set, but it is hidden.
        AmountText.Visibility = settings.ShowAmount && o != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (o != null)
        {
            AmountText.Text = o.AmountLine;
            AmountText.Foreground = Brush(s.AmountColor);
        }

        // A status that is null, empty or only whitespace hides this line even when ShowStatus is
        // on.
        StatusText.Visibility = settings.ShowStatus && !string.IsNullOrWhiteSpace(o?.StatusText)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        StatusText.Text = o?.StatusText ?? "";
        StatusText.Foreground = Brush(s.StatusColor);
        StatusText.FontSize = s.FontSizeSub;

        RemarkText.Visibility = settings.ShowRemark && !string.IsNullOrWhiteSpace(o?.SellerMemo)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RemarkText.Text = o?.SellerMemo ?? "";
        // The remark reuses the status color and the sub font size rather than having its own.
        RemarkText.Foreground = Brush(s.StatusColor);
        RemarkText.FontSize = s.FontSizeSub;

        Card.Background = Brush(s.Bg);
        Card.BorderBrush = Brush(s.Border);
        Card.CornerRadius = new System.Windows.CornerRadius(s.Radius);
    }

    public void ShowSessionExpired()
    {
        ShopText.Text = "会话已过期，请重新登录";
        AmountText.Visibility = StatusText.Visibility = RemarkText.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void Card_Click(object sender, MouseButtonEventArgs e) => Clicked?.Invoke();

    /// <summary>
    /// Accepts anything ColorConverter parses, such as a color name or a hex string like "#2563EB".
    /// Any exception from parsing or the cast falls back to gray.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            return new SolidColorBrush(c);
        }
        catch { return Brushes.Gray; }
    }
}
