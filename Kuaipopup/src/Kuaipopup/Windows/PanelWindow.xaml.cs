/*
 * Builds the settings panel. The constructor fills the combos and controls from the stored
 * Settings. It wires each control's change event to RefreshPreview, which redraws a sample card
 * from a throwaway Settings built from the UI. It also starts an asynchronous cookie check that
 * sets the badge, nickname and avatar. Save copies the same controls back into the store's
 * Settings and persists them, and preview edits never reach the store before then. Manual and
 * silent update checks both go through ProcessResultAsync, which compares versions, asks for
 * confirmation, applies the update behind a progress dialog and schedules a restart.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Kuaipopup.Controls;
using Kuaipopup.Models;
using Kuaipopup.Services;

namespace Kuaipopup.Windows;

/// <summary>设置面板（含实时预览）。</summary>
public partial class PanelWindow : Window
{
    /// <summary>
    /// Shared store; Save, the cookie check and the first-run guide write back into its Settings or
    /// Config.
    /// </summary>
    private readonly ConfigStore _store;
    private readonly ErpClient _erp;
    private readonly UpdateService _updater;
    /// <summary>
    /// Working copy of the logistics prefixes bound to PrefixList; LoadSettings replaces it, and it
    /// is copied into Settings only on Save.
    /// </summary>
    private ObservableCollection<string> _prefixes = new();

    public PanelWindow(ConfigStore store, ErpClient erp, UpdateService updater)
    {
        InitializeComponent();
        _store = store; _erp = erp; _updater = updater;
        VersionLabel.Text = "v" + store.Version;
        // 进入面板永远从顶部开始看（不要因为上一次滚动停在下方）
        Loaded += (_, _) =>
        {
            MainScroll.ScrollToTop();
            // Scrolls a second time at Loaded dispatcher priority, so the offset is reset again
            // after layout work queued during loading has been processed.
            Dispatcher.BeginInvoke(new Action(() => MainScroll.ScrollToTop()), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        // Order matters: the combos need their items before LoadSettings selects by tag. Events
        // are bound after loading, so filling the controls does not trigger RefreshPreview; a
        // single explicit refresh follows.
        InitCombos();
        LoadSettings();
        BindEvents();
        RefreshPreview();
        // Not awaited, because the constructor cannot await. The badge shows its checking state
        // first and is updated later, when the awaits resume on the UI thread.
        _ = RefreshCookieBadge();

        // 分享/截图模式：全页渲染成一张长图
        if (App.ShotPath != null)
        {
            // Screenshot mode only: the window is made tall and later captured and closed, instead
            // of staying open for editing.
            Height = 1560; // 一次渲染能盖住滚动区全部内容
            ContentRendered += async (_, _) =>
            {
                // The capture starts a fixed 2.2 seconds after the first render. Whatever the
                // badge and avatar work has drawn by then is what appears in the image.
                await System.Threading.Tasks.Task.Delay(2200);
                try
                {
                    // The bitmap matches the window's actual size at 96 DPI, and the window's
                    // first visual child is what gets rendered.
                    int w = (int)ActualWidth, h = (int)ActualHeight;
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render((System.Windows.Media.Visual)System.Windows.Media.VisualTreeHelper.GetChild(this, 0));
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    using var fs = System.IO.File.Create(App.ShotPath!);
                    enc.Save(fs);
                }
                catch (Exception ex) { System.IO.File.WriteAllText(App.ShotPath! + ".err", ex.ToString()); }
                // The application shuts down whether the PNG was written or the exception text
                // went to a .err file next to it.
                Application.Current.Shutdown();
            };
        }
    }

    // ---- 下拉初始化 ----
    private void InitCombos()
    {
        PositionCombo.Items.Add(Item("鼠标旁", "mouse"));
        PositionCombo.Items.Add(Item("屏幕角落", "corner"));
        PositionCombo.Items.Add(Item("随机位置", "random"));
        CornerCombo.Items.Add(Item("右下角", "bottom-right"));
        CornerCombo.Items.Add(Item("左下角", "bottom-left"));
        CornerCombo.Items.Add(Item("右上角", "top-right"));
        CornerCombo.Items.Add(Item("左上角", "top-left"));
    }
    /// <summary>
    /// Tag holds the value stored in Settings; Content is only the text shown to the user.
    /// </summary>
    private static ComboBoxItem Item(string text, string tag) => new() { Content = text, Tag = tag };
    private static void SelectByTag(ComboBox combo, string tag)
    {
        // Tags are compared as exact, case-sensitive strings. A stored value matching no item
        // selects the first item, and the next Save then writes that item's tag.
        foreach (var it in combo.Items) if (it is ComboBoxItem cbi && (string)cbi.Tag == tag) { combo.SelectedItem = cbi; return; }
        combo.SelectedIndex = 0;
    }
    /// <summary>
    /// Returns an empty string when nothing is selected.
    /// </summary>
    private static string TagOf(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    // ---- 数据装载 ----
    private void LoadSettings()
    {
        var s = _store.Settings;
        EnabledSwitch.IsChecked = s.PopupEnabled;
        AmountSwitch.IsChecked = s.ShowAmount;
        StatusSwitch.IsChecked = s.ShowStatus;
        RemarkSwitch.IsChecked = s.ShowRemark;
        // Converts stored milliseconds to stepper seconds with a floor of 1, so 500 ms shows as 1
        // second.
        DurationStepper.Value = Math.Max(1, s.PopupDurationMs / 1000);
        SelectByTag(PositionCombo, s.PopupPosition);
        SelectByTag(CornerCombo, s.PopupCorner);
        RadiusStepper.Value = s.Style.Radius;
        BgColor.Hex = s.Style.Bg;
        BorderColor.Hex = s.Style.Border;
        MainColor.Hex = s.Style.MainColor;
        KwColor.Hex = s.Style.KwColor;
        AmountColor.Hex = s.Style.AmountColor;
        StatusColor.Hex = s.Style.StatusColor;
        MainFontStepper.Value = s.Style.FontSizeMain;
        SubFontStepper.Value = s.Style.FontSizeSub;
        // Copying the list keeps add and remove edits local to the panel until Save.
        _prefixes = new ObservableCollection<string>(s.LogisticsPrefixes);
        PrefixList.ItemsSource = _prefixes;
        UpdateUrlBox.Text = s.UpdateUrl;
    }

    private void BindEvents()
    {
        SaveBtn.Click += (_, _) => Save();
        ReloginBtn.Click += (_, _) => DoLogin();
        AddPrefixBtn.Click += (_, _) => AddPrefix();
        RemovePrefixBtn.Click += (_, _) => RemovePrefix();
        CheckUpdateBtn.Click += async (_, _) => await CheckUpdate();

        // 任何样式/开关/时长/位置改变 → 立即刷新预览
        AmountSwitch.Toggled += (_, _) => RefreshPreview();
        StatusSwitch.Toggled += (_, _) => RefreshPreview();
        RemarkSwitch.Toggled += (_, _) => RefreshPreview();
        DurationStepper.ValueChanged += (_, _) => RefreshPreview();
        RadiusStepper.ValueChanged += (_, _) => RefreshPreview();
        MainFontStepper.ValueChanged += (_, _) => RefreshPreview();
        SubFontStepper.ValueChanged += (_, _) => RefreshPreview();
        BgColor.HexChangedByUser += (_, _) => RefreshPreview();
        BorderColor.HexChangedByUser += (_, _) => RefreshPreview();
        MainColor.HexChangedByUser += (_, _) => RefreshPreview();
        KwColor.HexChangedByUser += (_, _) => RefreshPreview();
        AmountColor.HexChangedByUser += (_, _) => RefreshPreview();
        StatusColor.HexChangedByUser += (_, _) => RefreshPreview();
        PositionCombo.SelectionChanged += (_, _) => RefreshPreview();
    }

    private void AddPrefix()
    {
        // Input is trimmed and upper-cased, so " sf " and "SF" are the same entry. Blank input
        // returns early and leaves the box untouched. A duplicate is not added, but the box is
        // still cleared.
        var p = NewPrefixBox.Text.Trim().ToUpperInvariant();
        if (p.Length == 0) return;
        if (!_prefixes.Contains(p)) _prefixes.Add(p);
        NewPrefixBox.Text = "";
    }
    private void RemovePrefix()
    {
        // Acts only when a string item is selected; with no selection it does nothing.
        if (PrefixList.SelectedItem is string p) _prefixes.Remove(p);
    }
    private void DoLogin()
    {
        var dlg = new LoginWindow(_store) { Owner = this };
        // The dialog is modal. The badge is rechecked after it closes, however the login ended.
        dlg.ShowDialog();
        _ = RefreshCookieBadge();
    }

    /// <summary>从托盘改开关后同步本面板的总开关显示。</summary>
    public void SyncToggles()
    {
        // Only the master switch is resynced; every other control keeps its unsaved edits.
        EnabledSwitch.IsChecked = _store.Settings.PopupEnabled;
    }

    private void Save()
    {
        var s = _store.Settings;
        s.PopupEnabled = EnabledSwitch.IsChecked;
        s.ShowAmount = AmountSwitch.IsChecked;
        s.ShowStatus = StatusSwitch.IsChecked;
        s.ShowRemark = RemarkSwitch.IsChecked;
        // Converts stepper seconds back to milliseconds, so 3 becomes 3000.
        s.PopupDurationMs = DurationStepper.Value * 1000;
        s.PopupPosition = TagOf(PositionCombo);
        s.PopupCorner = TagOf(CornerCombo);
        s.Style.Radius = RadiusStepper.Value;
        s.Style.Bg = BgColor.Hex;
        s.Style.Border = BorderColor.Hex;
        s.Style.MainColor = MainColor.Hex;
        s.Style.KwColor = KwColor.Hex;
        s.Style.AmountColor = AmountColor.Hex;
        s.Style.StatusColor = StatusColor.Hex;
        s.Style.FontSizeMain = MainFontStepper.Value;
        s.Style.FontSizeSub = SubFontStepper.Value;
        // ToList snapshots the collection, so later panel edits do not reach Settings until the
        // next Save.
        s.LogisticsPrefixes = _prefixes.ToList();
        s.UpdateUrl = UpdateUrlBox.Text.Trim();
        // The confirmation dialog appears only after SaveSettings returns.
        _store.SaveSettings();
        MessageDialog.Info(this, "设置已保存", "设置已保存并应用。", "我知道了");
    }

    /// <summary>从当前控件状态组一个 Settings（仅用于预览，不落盘）。</summary>
    private Settings BuildSettingsFromUI()
    {
        // A fresh PopupStyle is used so the preview never mutates the stored style object.
        var tmp = new Settings { Style = new PopupStyle() };
        tmp.ShowAmount = AmountSwitch.IsChecked;
        tmp.ShowStatus = StatusSwitch.IsChecked;
        tmp.ShowRemark = RemarkSwitch.IsChecked;
        tmp.PopupDurationMs = DurationStepper.Value * 1000;
        tmp.PopupPosition = TagOf(PositionCombo);
        tmp.PopupCorner = TagOf(CornerCombo);
        tmp.Style.Radius = RadiusStepper.Value;
        tmp.Style.Bg = BgColor.Hex;
        tmp.Style.Border = BorderColor.Hex;
        tmp.Style.MainColor = MainColor.Hex;
        tmp.Style.KwColor = KwColor.Hex;
        tmp.Style.AmountColor = AmountColor.Hex;
        tmp.Style.StatusColor = StatusColor.Hex;
        tmp.Style.FontSizeMain = MainFontStepper.Value;
        tmp.Style.FontSizeSub = SubFontStepper.Value;
        tmp.Style.LabelColor = _store.Settings.Style.LabelColor; // 标签这些非自定义项沿用已存值
        tmp.Style.FontSizeLabel = _store.Settings.Style.FontSizeLabel;
        return tmp;
    }

    private void RefreshPreview()
    {
        // Any exception while building or rendering the preview is swallowed, and the policy text
        // is then left unchanged.
        try
        {
            var tmp = BuildSettingsFromUI();
            // Fixed sample data; nothing is fetched to draw the preview.
            var fake = new OrderInfo
            {
                ShopName = "示例店铺名称",
                PaymentDisplay = "¥9999",
                StatusText = "已发货",
                SellerMemo = "示例商家备注"
            };
            PreviewCard.Render("发货单号", "0000000001", fake, tmp);
            var pos = (PositionCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            // Position and duration appear only as text here; the card itself is neither moved nor
            // timed.
            PreviewPolicy.Text = $"位置：{pos}　·　显示时长：{DurationStepper.Value} 秒（位置与时长为全局策略，此处仅标注）";
        }
        catch { }
    }

    private async Task RefreshCookieBadge()
    {
        // Resets to a neutral checking look first, because this runs again after every relogin.
        CookieBadgeText.Text = "Cookie 状态检测中…";
        CookieBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F3F4F6"));
        CookieBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));

        // Without a cookie, no network call is made and the badge shows the not-logged-in state.
        if (!_store.Config.HasCookie)
        {
            SetBadge("未登录", "#FEF2F2", "#B91C1C");
            NickText.Text = "未登录";
            _ = LoadAvatarAsync("未登录");
            return;
        }

        // Only a probe result of 1 counts as valid; any other value takes the expired branch. The
        // probe runs on a pool thread, and the method resumes on the UI thread to update the
        // controls.
        var valid = await Task.Run(() => _erp.ProbeAsync());
        if (valid == 1)
        {
            SetBadge("Cookie 有效", "#E7F7EE", "#15803D");
            var fresh = await Task.Run(() => _erp.GetNickNameAsync());
            // A non-blank fetched nickname overwrites the stored one and is saved; a blank result
            // keeps the old value.
            if (!string.IsNullOrWhiteSpace(fresh)) { _store.Config.NickName = fresh; _store.SaveConfig(); }
            var nick = _store.Config.NickName;
            NickText.Text = string.IsNullOrWhiteSpace(nick) ? "已登录" : nick;
            // The nickname seeds the avatar; a fixed seed is used when none is stored.
            _ = LoadAvatarAsync(string.IsNullOrWhiteSpace(nick) ? "quameno" : nick);
        }
        else
        {
            SetBadge("Cookie 已过期，请重新登录", "#FEF2F2", "#B91C1C");
            var nick = _store.Config.NickName;
            NickText.Text = string.IsNullOrWhiteSpace(nick) ? "未登录" : nick;
            _ = LoadAvatarAsync(string.IsNullOrWhiteSpace(nick) ? "guest" : nick);
        }
    }

    /// <summary>用昵称作种子装载 DiceBear 像素风头像；失败则用本地绘制的昵称首字。</summary>
    private async Task LoadAvatarAsync(string seed)
    {
        // The locally drawn letter avatar is shown at once. The downloaded image replaces it only
        // if the fetch and decode succeed; any failure or the 8 second timeout leaves the letter
        // avatar in place.
        Avatar.Source = BuildDefaultAvatar(seed);
        try
        {
            var url = "https://api.dicebear.com/10.x/pixel-art/png?seed=" + System.Uri.EscapeDataString(seed);
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var bytes = await http.GetByteArrayAsync(url);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the bytes during EndInit, so the stream need not stay open. Freeze
            // makes the bitmap usable across threads.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = new System.IO.MemoryStream(bytes);
            bmp.EndInit();
            bmp.Freeze();
            Avatar.Source = bmp;
        }
        catch { }
    }

    /// <summary>昵称首字 + 蓝底（不依赖第三方头像服务）。</summary>
    private static System.Windows.Media.Imaging.BitmapSource BuildDefaultAvatar(string seed)
    {
        // Takes the first UTF-16 character of the trimmed seed; a blank seed gives "?".
        string letter = string.IsNullOrWhiteSpace(seed) ? "?" : seed.Trim().Substring(0, 1);
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var bg = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
            dc.DrawRectangle(bg, null, new Rect(0, 0, 88, 88));
            var ft = new System.Windows.Media.FormattedText(letter, System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Microsoft YaHei UI"), 42,
                System.Windows.Media.Brushes.White, 1.25) { MaxTextWidth = 88, TextAlignment = System.Windows.TextAlignment.Center };
            dc.DrawText(ft, new System.Windows.Point(0, (88 - ft.Height) / 2));
        }
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(88, 88, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    private void SetBadge(string text, string bg, string fg)
    {
        CookieBadgeText.Text = text;
        CookieBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bg));
        CookieBadgeText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fg));
    }

    private async Task CheckUpdate()
    {
        // Reads the box text, which may not be saved yet, unlike AutoCheckAsync, which reads the
        // saved URL.
        var url = UpdateUrlBox.Text.Trim();
        if (url.Length == 0)
        {
            MessageDialog.Info(this, "无法检查更新", "请先填写更新源 URL", "我知道了");
            return;
        }
        // The button stays disabled for the whole check, including any download. The finally block
        // re-enables it even if the manifest fetch throws, and that exception still reaches the
        // click handler.
        SetUpdateBusy(true);
        UpdateStatus.Text = "正在检查更新…";
        try
        {
            var r = await Task.Run(() => _updater.GetManifestAsync(url));
            await ProcessResultAsync(r, silent: false);
        }
        finally
        {
            SetUpdateBusy(false);
        }
    }

    /// <summary>首次启动弹出一次性引导；用 GuideSeen 标记只弹一次。</summary>
    public Task ShowFirstRunGuideIfNeeded()
    {
        // The guide is marked as seen and saved only after Welcome returns.
        if (_store.Settings.GuideSeen) return Task.CompletedTask;
        MessageDialog.Welcome(this);
        _store.Settings.GuideSeen = true;
        _store.SaveSettings();
        return Task.CompletedTask;
    }

    /// <summary>打开面板时静默检查一次，只有有新版本才提示。失败静默。</summary>
    public async Task AutoCheckAsync()
    {
        var url = _store.Settings.UpdateUrl; // 用已保存的，不用输入框未保存的草稿
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // Exceptions are swallowed here. A manifest Error still shows a dialog, though,
            // because ProcessResultAsync ignores silent for errors.
            var r = await Task.Run(() => _updater.GetManifestAsync(url));
            await ProcessResultAsync(r, silent: true);
        }
        catch { }
    }

    private async Task ProcessResultAsync(ManifestResult r, bool silent)
    {
        // Cases are checked in order: empty, error, not newer, declined, then apply. Each earlier
        // case returns before the next.
        if (r.Empty)
        {
            UpdateStatus.Text = "";
            if (!silent) MessageDialog.Info(this, "无法检查更新", "请先填写更新源 URL", "我知道了");
            return;
        }
        if (r.Error != null)
        {
            UpdateStatus.Text = r.Error;
            MessageDialog.Info(this, "更新链接错误", r.Error, "我知道了");
            return;
        }
        var m = r.Manifest!;
        var current = _store.Version;
        // The flow continues only when VersionGreater reports the manifest version above the
        // running one.
        var hasNew = UpdateService.VersionGreater(m.Version, current);
        if (!hasNew)
        {
            UpdateStatus.Text = "当前已是最新版本（" + current + "）";
            if (!silent)
                MessageDialog.Info(this, "已是最新版本", "当前版本 v" + current + " 已是最新。", "我知道了");
            return;
        }

        UpdateStatus.Text = "发现新版本 " + m.Version;
        var ok = MessageDialog.Confirm(this, "有新版本：" + m.Version,
            string.IsNullOrWhiteSpace(m.Desc) ? "检测到新版本，是否立即更新？" : m.Desc,
            "立即更新", "下次再说");
        if (!ok)
        {
            UpdateStatus.Text = "已暂缓更新";
            return;
        }

        UpdateStatus.Text = "正在下载并应用更新，请勿关闭…";
        var dlg = ProgressDialog.Show(this);
        // A Progress created on the UI thread posts its reports back to that thread. So dlg.Report
        // runs on the UI thread even though ApplyAsync runs on a pool thread.
        var progress = new Progress<DownloadProgress>(p => dlg.Report(p));
        var (applied, msg) = await Task.Run(() => _updater.ApplyAsync(m, progress));
        // The dialog closes once ApplyAsync returns its applied flag and message, whatever the
        // outcome.
        dlg.Close();
        UpdateStatus.Text = msg;
        if (applied)
        {
            // The restart happens 2 seconds later through a dispatcher timer, and the status
            // message stays on screen in the meantime. Stopping the timer inside the tick keeps it
            // from firing more than once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) => { timer.Stop(); App.Restart(); };
            timer.Start();
        }
        else
        {
            MessageDialog.Info(this, "更新失败", msg, "我知道了");
        }
    }

    private void SetUpdateBusy(bool busy)
    {
        // Disables the button and changes its label together, so the two always reflect the same
        // busy state.
        CheckUpdateBtn.IsEnabled = !busy;
        CheckUpdateBtn.Content = busy ? "检查中…" : "检查更新";
    }
}
