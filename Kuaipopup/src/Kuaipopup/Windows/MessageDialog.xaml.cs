using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kuaipopup.Windows;

public partial class MessageDialog : Window
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    // 生成弹窗截图 PNG，kind：confirm | welcome | 其它为提示
    public static void Shot(string path, string kind)
    {
        MessageDialog d;
        if (kind == "welcome")
        {
            d = new MessageDialog();
            var blue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
            d.TitleText.Text = "欢迎使用 快麦订单弹窗";
            d.TitleText.Foreground = blue;
            d.BodyText.Inlines.Clear();
            d.BodyText.Inlines.Add(new Run("第一次使用，请点击 "));
            d.BodyText.Inlines.Add(new Run("「快麦账号」") { Foreground = blue, FontWeight = FontWeights.Bold });
            d.BodyText.Inlines.Add(new Run(" 版块下的 "));
            d.BodyText.Inlines.Add(new Run("「重新登录快麦」") { Foreground = blue, FontWeight = FontWeights.Bold });
            d.BodyText.Inlines.Add(new Run(" 完成登录；之后复制单号即可自动显示店铺信息。"));
            var ok = d.AddButton("我知道了，去登录", primary: true);
            ok.Click += (_, _) => { d.DialogResult = true; };
        }
        else
        {
            d = Build(null,
                kind == "confirm" ? "有新版本：1.1.0" : "提示",
                "1. 修复若干问题\n2. 新增备注显示\n3. 优化更新流程，检查更新不再卡住");
        }
        if (kind == "confirm")
        {
            var ok = d.AddButton("立即更新", primary: true);
            ok.Click += (_, _) => { d.DialogResult = true; };
            var cancel = d.AddButton("下次再说", primary: false);
            cancel.Margin = new Thickness(10, 0, 0, 0);
            cancel.Click += (_, _) => { d.DialogResult = false; };
        }
        else if (kind != "welcome")
        {
            var ok = d.AddButton("我知道了", primary: true);
            ok.Click += (_, _) => { d.DialogResult = true; };
        }
        d.Show();

        d.ContentRendered += async (_, _) =>
        {
            await Task.Delay(350);
            int w = (int)d.ActualWidth, h = (int)d.ActualHeight;
            var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(VisualTreeHelper.GetChild(d, 0) as Visual);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var fs = File.Create(path);
            enc.Save(fs);
            System.Windows.Application.Current.Shutdown();
        };
    }

    /// <summary>信息提示</summary>
    public static void Info(Window? owner, string title, string body, string okText = "我知道了")
    {
        var d = Build(owner, title, body);
        var ok = d.AddButton(okText, primary: true);
        ok.Click += (_, _) => { d.DialogResult = true; };
        d.ShowDialog();
    }

    /// <summary>确认（返回是否确认）</summary>
    public static bool Confirm(Window? owner, string title, string body,
        string okText = "立即更新", string cancelText = "下次再说")
    {
        var d = Build(owner, title, body);
        bool result = false;
        var ok = d.AddButton(okText, primary: true);
        ok.Click += (_, _) => { result = true; d.DialogResult = true; };
        var cancel = d.AddButton(cancelText, primary: false);
        cancel.Margin = new Thickness(10, 0, 0, 0);
        cancel.Click += (_, _) => { result = false; d.DialogResult = false; };
        d.ShowDialog();
        return result;
    }

    // 首次欢迎：与其它弹窗同款卡片样式，引导用户先登录快麦
    public static void Welcome(Window? owner)
    {
        var d = new MessageDialog();
        if (owner != null) d.Owner = owner;
        d.TitleText.Text = "欢迎使用 快麦订单弹窗";
        var blue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB"));
        d.TitleText.Foreground = blue;
        d.BodyText.Inlines.Clear();
        d.BodyText.Inlines.Add(new Run("第一次使用，请点击 "));
        d.BodyText.Inlines.Add(new Run("「快麦账号」") { Foreground = blue, FontWeight = FontWeights.Bold });
        d.BodyText.Inlines.Add(new Run(" 版块下的 "));
        d.BodyText.Inlines.Add(new Run("「重新登录快麦」") { Foreground = blue, FontWeight = FontWeights.Bold });
        d.BodyText.Inlines.Add(new Run(" 完成登录；之后复制单号即可自动显示店铺信息。"));
        var ok = d.AddButton("我知道了，去登录", primary: true);
        ok.Click += (_, _) => { d.DialogResult = true; };
        d.ShowDialog();
    }

    private static MessageDialog Build(Window? owner, string title, string body)
    {
        var d = new MessageDialog();
        if (owner != null) d.Owner = owner;
        d.TitleText.Text = title;
        if (string.IsNullOrEmpty(body))
            d.BodyText.Visibility = Visibility.Collapsed;
        else
            d.BodyText.Text = body;
        return d;
    }

    private Button AddButton(string text, bool primary)
    {
        var b = new Button
        {
            Content = text,
            Style = (Style)FindResource(primary ? "PrimaryButton" : "SecondaryButton"),
        };
        ButtonRow.Children.Add(b);
        return b;
    }
}
