/*
 * Starts the tray application. On launch it reads command-line switches, lets only one instance
 * run through a named mutex, and builds the shared config store, ERP client, update service and
 * popup manager. Several test switches render one window or control to a PNG and shut down instead
 * of entering normal mode. In normal mode, copied clipboard text flows from the clipboard watcher
 * into the popup manager, while a tray icon and a panel window give access to settings. Closing
 * the panel only hides it unless Quit has set the explicit-exit flag, and OnExit disposes the
 * watcher and tray and releases the mutex.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kuaipopup.Models;
using Kuaipopup.Services;
using Kuaipopup.Windows;

namespace Kuaipopup
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Hides the base property with a typed cast, so static code such as Restart can reach this
        /// instance's private members.
        /// </summary>
        public static App Current => (App)System.Windows.Application.Current;

        /// <summary>--shot 路径：渲染主面板到 PNG 后退出（用于无截图能力时的视觉自检）</summary>
        public static string? ShotPath { get; private set; }

        /// <summary>
        /// Created with initial ownership in OnStartup, held for the process lifetime and released
        /// in OnExit.
        /// </summary>
        private Mutex? _mutex;
        private ConfigStore? _store;
        private ClipboardWatcher? _watcher;
        private PopupManager? _popup;
        private ErpClient? _erp;
        private UpdateService? _updater;
        private PanelWindow? _panel;
        private NotifyIcon? _tray;
        /// <summary>
        /// Set only by Quit; the panel's Closing handler reads it to choose between hiding the
        /// window and letting it really close.
        /// </summary>
        private bool _explicitExit;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var crashLog = Path.Combine(Path.GetTempPath(), "kuai_crash.log");
            // All three handlers write the latest exception to the same temp file with
            // WriteAllText, replacing earlier content; the dispatcher handler marks the exception
            // handled so UI-thread errors do not end the process.
            AppDomain.CurrentDomain.UnhandledException += (s, ev) => { File.WriteAllText(crashLog, "AppDomain: " + ev.ExceptionObject); };
            DispatcherUnhandledException += (s, ev) => { File.WriteAllText(crashLog, "Dispatcher: " + ev.Exception); ev.Handled = true; };
            TaskScheduler.UnobservedTaskException += (s, ev) => { File.WriteAllText(crashLog, "Task: " + ev.Exception); };
            // --soft  纯软件渲染（GPU 驱动崩溃/屏幕闪烁的机器用此模式）
            // --shot <path>  将主面板渲染为 PNG 并退出（不截真实屏幕，不依赖截图工具）
            string? testPopup = null, testShot = null, testDialog = null, dialogKind = "confirm", testProgress = null, testCard = null, testLogin = null;
            // The render mode is process-wide, so this separate pass sets it before any window is
            // created.
            foreach (var a in e.Args)
                if (a == "--soft") RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // Each value switch takes the argument after it; a switch given last with no value is
            // ignored, and a repeated switch keeps its last value.
            for (var i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--shot" && i + 1 < e.Args.Length) ShotPath = e.Args[i + 1];
                if (e.Args[i] == "--test-popup" && i + 1 < e.Args.Length) testPopup = e.Args[i + 1];
                if (e.Args[i] == "--test-shot" && i + 1 < e.Args.Length) testShot = e.Args[i + 1];
                if (e.Args[i] == "--test-dialog" && i + 1 < e.Args.Length) testDialog = e.Args[i + 1];
                if (e.Args[i] == "--dialog-kind" && i + 1 < e.Args.Length) dialogKind = e.Args[i + 1];
                if (e.Args[i] == "--test-progress" && i + 1 < e.Args.Length) testProgress = e.Args[i + 1];
                if (e.Args[i] == "--test-card" && i + 1 < e.Args.Length) testCard = e.Args[i + 1];
                if (e.Args[i] == "--test-login" && i + 1 < e.Args.Length) testLogin = e.Args[i + 1];
            }

            // If another process already owns the named mutex, created is false and this instance
            // shuts down before any service is built.
            _mutex = new Mutex(true, "Kuaipopup_SingleInstance_v1", out var created);
            if (!created) { Shutdown(); return; }

            _store = new ConfigStore();
            // Passes delegates rather than values, so the client reads the store's current Config
            // and Settings on each call and picks up later changes.
            _erp = new ErpClient(() => _store.Config, () => _store.Settings);
            _updater = new UpdateService(_store);
            _popup = new PopupManager(_erp, _store);

            // --test-popup <订单号/发货单号>  只渲染直查弹窗并退出
            if (testPopup != null)
            {
                var res = await _erp.QueryAsync(testPopup);
                // A hyphen selects the order-number label: "123-456" is shown as an order number,
                // while "987654" is shown as a shipment number.
                var kind = testPopup.Contains('-') ? "订单号" : "发货单号";
                var pop = new PopupWindow();
                // The placement callback ignores the size and always returns (240, 160); testShot
                // stays null unless --test-shot was given.
                pop.Present(kind, testPopup, res, _store.Settings, sz => new System.Windows.Point(240, 160), testShot);
                return;
            }

            // --test-dialog <path>  渲染高级对齐弹窗并退出（视觉自检）
            if (testDialog != null)
            {
                MessageDialog.Shot(testDialog, dialogKind);
                return;
            }

            // --test-progress <path>  截取对话框创建后第 0.4s 的状态（验证首帧不为空白）
            if (!string.IsNullOrWhiteSpace(testProgress))
            {
                var d = new ProgressDialog();
                d.Show();
                // Capture starts only after ContentRendered, so a first frame exists; progress 64
                // is reported after 150 ms and the image is taken about 0.4 s later.
                d.ContentRendered += async (_, _) =>
                {
                    try
                    {
                        await Task.Delay(150);
                        d.Report(new DownloadProgress(64, "正在下载更新…"));
                        await Task.Delay(250);
                        // Sizes are truncated to whole units; at 96 dpi the bitmap has one pixel
                        // per device-independent unit.
                        int w = (int)d.ActualWidth, h = (int)d.ActualHeight;
                        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render((System.Windows.Media.Visual)VisualTreeHelper.GetChild(d, 0));
                        var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                        using var fs = File.Create(testProgress);
                        png.Save(fs);
                        Shutdown();
                    }
                    catch { Shutdown(); }
                };
                return;
            }

            // --test-card <path>  将订单卡片渲染为 PNG（验证备注是否在物理尺寸上自然换行）
            if (!string.IsNullOrWhiteSpace(testCard))
            {
                var set = _store.Settings;
                // Enables ShowRemark on the live settings object so the sample memo is drawn; this
                // branch never calls SaveSettings.
                set.ShowRemark = true;
                var info = new OrderInfo { ShopName = "示例店铺名称", PaymentDisplay = "9999", StatusText = "已发货", SellerMemo = "示例商家备注" };
                var card = new Kuaipopup.Controls.PopupCard();
                card.Render("发货单号", "0000000001", info, set);
                // A width of 360 with unbounded height makes the remark wrap within 360 units
                // while the card grows as tall as it needs.
                card.Measure(new System.Windows.Size(360, double.PositiveInfinity));
                card.Arrange(new Rect(0, 0, card.DesiredSize.Width, card.DesiredSize.Height));
                card.UpdateLayout();
                // Adds a 6-pixel margin after rounding up; for example, 351.2 x 120.4 becomes a
                // 358 x 127 bitmap.
                int w = (int)Math.Ceiling(card.ActualWidth) + 6, h = (int)Math.Ceiling(card.ActualHeight) + 6;
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(card);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                using var fs = File.Create(testCard);
                png.Save(fs);
                Shutdown();
                return;
            }

            // --test-login <path>  渲染登录窗口并退出（验证在 SoftwareOnly 下可见，不会停留在任务栏的黑色窗口）
            if (testLogin != null)
            {
                var login = new Windows.LoginWindow(_store);
                login.Show();
                // Uses a fixed 2.2 s wait instead of ContentRendered before capturing the window.
                await Task.Delay(2200);
                int w = (int)login.ActualWidth, h = (int)login.ActualHeight;
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render((System.Windows.Media.Visual)VisualTreeHelper.GetChild(login, 0));
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                using var fs = File.Create(testLogin);
                png.Save(fs);
                login.Close();
                Shutdown();
                return;
            }

            // Checked after every test switch, so any of those switches takes precedence over
            // --shot.
            if (ShotPath != null)
            {
                var p = new PanelWindow(_store, _erp, _updater);
                p.ContentRendered += async (_, _) =>
                {
                    try
                    {
                        // 等待打开/检测历史的自动请求落地（失败时也要落盘，否则自检用的是陈旧截图）
                        await Task.Delay(300);
                        // Turning off the scroll bar and growing the window to 1400 units lets the
                        // capture include content that normally sits below the scrolled area.
                        p.MainScroll.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
                        p.UpdateLayout();
                        await Task.Delay(200);
                        p.Height = 1400;
                        p.UpdateLayout();
                        // 给 BitmapImage 充足时间加载本地 logo（验证登录背景是否真的画出了图片）
                        await Task.Delay(700);
                        int w = (int)p.ActualWidth, h = (int)p.ActualHeight;
                        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render((System.Windows.Media.Visual)VisualTreeHelper.GetChild(p, 0));
                        var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                        using var fs = File.Create(ShotPath);
                        png.Save(fs);
                        Shutdown();
                    }
                    catch { Shutdown(); }
                };
                // Show comes after the handler is attached, so the ContentRendered event cannot be
                // missed.
                p.Show();
                return;
            }

            // The watcher, tray and panel are created only in normal mode; in test modes they stay
            // null, and OnExit's null checks skip them.
            _watcher = new ClipboardWatcher();
            _watcher.TextCopied += async t =>
            {
                // Errors from a lookup are swallowed here, so one failed copy does not reach the
                // crash handlers.
                try { await _popup.OnCopied(t); } catch { }
            };
            _watcher.Start();

            InitTray();

            _panel = new PanelWindow(_store, _erp, _updater);
            _panel.Closing += (a, ev) =>
            {
                // Without an explicit exit, the close is cancelled and the panel is hidden, so the
                // app keeps running in the tray.
                if (!_explicitExit) { ev.Cancel = true; _panel.Hide(); }
            };
            _panel.Show();

            // 启动即后台检测更新，发现后更新卡片闪烁 + 标题栏圆点 + 气泡（融入界面）
            _ = Dispatcher.BeginInvoke(async () =>
            {
                // Queued at Background priority so the panel finishes showing first; the first-run
                // guide runs after 0.9 s, and the update check follows 1.2 s after the guide
                // completes.
                await Task.Delay(900);
                await _panel.ShowFirstRunGuideIfNeeded();
                await Task.Delay(1200);
                await _panel.AutoCheckAsync();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void InitTray()
        {
            var icoStream = GetResourceStream(new Uri("pack://application:,,,/app.ico")).Stream;
            _tray = new NotifyIcon
            {
                Icon = new Icon(icoStream),
                Text = "快麦订单弹窗",
                Visible = true,
            };
            var menu = new ContextMenuStrip { RenderMode = ToolStripRenderMode.System };
            menu.Items.Add("打开控制台", null, (_, _) => ShowPanel());
            // The label reflects PopupEnabled at creation; each click flips the flag, saves it,
            // relabels the item and syncs the panel's toggles.
            var togglePopup = new ToolStripMenuItem(_store!.Settings.PopupEnabled ? "暂停弹窗" : "启用弹窗");
            togglePopup.Click += (s, _) =>
            {
                _store!.Settings.PopupEnabled = !_store.Settings.PopupEnabled;
                _store.SaveSettings();
                ((ToolStripMenuItem)s).Text = _store.Settings.PopupEnabled ? "暂停弹窗" : "启用弹窗";
                // Null-conditional because InitTray runs before _panel is assigned.
                _panel?.SyncToggles();
            };
            menu.Items.Add(togglePopup);
            menu.Items.Add("重新登录快麦", null, (_, _) =>
            {
                // Each click opens a new login window owned by the panel.
                new Windows.LoginWindow(_store!) { Owner = _panel }.Show();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (_, _) => Quit());
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, _) => ShowPanel();
        }

        private void ShowPanel()
        {
            if (_panel == null) return;
            _panel.Show();
            // Restores a minimized panel before Activate brings it to the front.
            _panel.WindowState = WindowState.Normal;
            _panel.Activate();
        }

        private void Quit()
        {
            // Must be set before Shutdown, because Shutdown closes windows and the panel's Closing
            // handler would otherwise cancel the close.
            _explicitExit = true;
            if (_tray != null) _tray.Visible = false;
            Shutdown();
        }

        /// <summary>更新后重启（异步替换器就位后调用）</summary>
        public static void Restart()
        {
            // Follows the same exit path as the tray's quit item and starts no new process itself.
            App.Current.Quit();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _watcher?.Dispose();
            // Hiding before disposal removes the icon from the notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            // ReleaseMutex throws when this thread does not own the mutex, as in a second instance
            // that found created false, so the call is wrapped in try.
            try { _mutex?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }
    }
}
