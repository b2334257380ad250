using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Kuaipopup.Models;
using Kuaipopup.Services;
using Microsoft.Web.WebView2.Core;

namespace Kuaipopup.Windows;

public partial class LoginWindow : Window
{
    private readonly ConfigStore _store;
    private string? _userId;
    private string? _companyId, _bxV, _modulePath;
    private bool _done;

    /// <summary>
    /// The __kp_hook flag stops the patch from wrapping XHR twice in the same document. Non-string
    /// bodies are posted as "".
    /// </summary>
    private const string HookScript = @"
(function(){
  if (window.__kp_hook) return; window.__kp_hook = 1;
  var O = XMLHttpRequest.prototype.open;
  var S = XMLHttpRequest.prototype.send;
  XMLHttpRequest.prototype.open = function(m,u){ this.__u = u; return O.apply(this, arguments); };
  XMLHttpRequest.prototype.send = function(body){
    try {
      window.chrome.webview.postMessage(JSON.stringify({
        u: this.__u, b: (typeof body === 'string') ? body : ''
      }));
    } catch(e){}
    return S.apply(this, arguments);
  };
})();";

    public LoginWindow(ConfigStore store)
    {
        InitializeComponent();
        _store = store;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? s, RoutedEventArgs e)
    {
        try
        {
            // The profile lives under BaseDir, so the site's login state persists between runs.
            var dataDir = Path.Combine(_store.BaseDir, ".webview2-profile");
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await Web.EnsureCoreWebView2Async(env);

            // 关键：在页面脚本运行前就装上探针 hook
            await Web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(HookScript);

            Web.WebMessageReceived += OnWebMessage;

            // 监听真实网络请求，拿到请求头
            Web.CoreWebView2.AddWebResourceRequestedFilter(
                "*://erpb.superboss.cc/trade/search", CoreWebView2WebResourceContext.All);
            Web.CoreWebView2.WebResourceRequested += OnResourceRequested;

            Web.CoreWebView2.Navigate(_store.Config.ErpBase + "/index.html");
        }
        catch (Exception ex)
        {
            StatusText.Text = "初始化失败：" + ex.Message;
        }
    }

    // 从 XHR 探针收到查询请求的 body（含 userId / api_name）
    private void OnWebMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages that are not JSON, or that lack "b", are ignored.
        try
        {
            var json = e.TryGetWebMessageAsString();
            var doc = JsonDocument.Parse(json);
            string body = doc.RootElement.TryGetProperty("b", out var bEl) ? bEl.GetString() ?? "" : "";
            ParseBody(body);
        }
        catch { }
    }

    private void ParseBody(string body)
    {
        if (string.IsNullOrEmpty(body)) return;
        bool hasSearch = body.Contains("api_name=trade_search");
        foreach (var kv in body.Split('&'))
        {
            var p = kv.Split('=', 2);
            if (p.Length != 2) continue;
            if (p[0] == "userId")
            {
                var uid = System.Net.WebUtility.UrlDecode(p[1]);
                if (!string.IsNullOrWhiteSpace(uid)) _userId = uid;
            }
        }
        // userId is taken from any XHR body, but only a trade_search body triggers finishing.
        if (!hasSearch) return;
        StatusText.Text = "已捕获查询请求，正在提取 Cookie…";
        _ = TryFinish();
    }

    private void OnResourceRequested(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var h = e.Request.Headers;
            // Each matched request overwrites all three values. A header missing from the latest
            // request becomes "" and blocks finishing.
            _companyId = SafeGet(h, "CompanyId");
            _bxV = SafeGet(h, "bx-v");
            _modulePath = SafeGet(h, "Module-Path");
        }
        catch { }
        _ = TryFinish();
    }

    private static string SafeGet(CoreWebView2HttpRequestHeaders h, string name)
    {
        try { return h.GetHeader(name) ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Both handlers call this. It only proceeds once all three headers are non-empty and at least
    /// one superboss cookie exists.
    /// </summary>
    private async Task TryFinish()
    {
        if (_done) return;
        if (string.IsNullOrEmpty(_companyId) || string.IsNullOrEmpty(_bxV) ||
            string.IsNullOrEmpty(_modulePath)) return;

        // Set before the await so that a web message and a resource request arriving together
        // cannot both save. It is reset when no cookie is found yet or when saving fails, so a
        // later request can retry.
        _done = true;
        try
        {
            var cookies = await Web.CoreWebView2.CookieManager.GetCookiesAsync(_store.Config.ErpBase);
            var cookieHeader = string.Join("; ",
                cookies.Where(c => c.Domain.Contains("superboss"))
                       .Select(c => c.Name + "=" + c.Value));

            if (string.IsNullOrWhiteSpace(cookieHeader))
            {
                _done = false; // 还没拿到，继续等
                return;
            }

            var cfg = _store.Config;
            cfg.Cookie = cookieHeader;
            cfg.CompanyId = _companyId!;
            cfg.BxV = _bxV!;
            cfg.ModulePath = _modulePath!;
            // A comma list is split, trimmed and stripped of empty entries. For example, "a, b,,c"
            // becomes ["a","b","c"]. No userId saves an empty list.
            cfg.UserIds = string.IsNullOrEmpty(_userId)
                ? new List<string>()
                : _userId.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            _store.SaveConfig();

            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
            StatusText.Text = "配置抓取成功，窗口即将关闭…";
            HintText.Text = string.IsNullOrEmpty(_userId)
                ? "Cookie、请求头已自动写入（默认查询全部店铺）"
                : "Cookie、店铺账号（userId）、请求头已自动写入 config.json";

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
            // The timer stops itself so that Close runs only once.
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            _done = false;
            StatusText.Text = "保存失败：" + ex.Message;
        }
    }
}
