using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Kuaipopup.Models;

namespace Kuaipopup.Windows;

/// <summary>复制单号后弹出的无边框置顶卡片，到时或点击后关闭。</summary>
public partial class PopupWindow : Window
{
    public PopupWindow() => InitializeComponent();

    public void Present(string kind, string kw, QueryResult res, Settings settings, Func<Size, Point> place, string? shotPath)
    {
        Card.Render(kind, kw, res.Order, settings);
        if (res.SessionExpired) Card.ShowSessionExpired();
        Card.Clicked += Close;

        Card.Measure(new Size(MaxWidth, double.PositiveInfinity));
        var at = place(Card.DesiredSize);
        Left = at.X;
        Top = at.Y;

        if (shotPath != null)
        {
            // 自检：渲染为 PNG 后退出
            ContentRendered += (_, _) =>
            {
                var rtb = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight), 96, 96, PixelFormats.Pbgra32);
                rtb.Render(Card);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(shotPath)) png.Save(fs);
                Application.Current.Shutdown();
            };
        }
        else
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(settings.PopupDurationMs) };
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        }
        Show();
    }
}
