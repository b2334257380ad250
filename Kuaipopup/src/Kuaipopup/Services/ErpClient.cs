using System.Net.Http;
using System.Text.Json;
using Kuaipopup.Models;

namespace Kuaipopup.Services;

/// <summary>
/// 快麦 ERP 查询：用登录时抓到的 Cookie 与请求头调用 trade_search。
/// 含 '-' 按订单号(tid)、物流前缀开头按物流单号(outSid)、其它按发货单号(sid) 先查，查不到再依次换其它字段。
/// </summary>
public class ErpClient
{
    private static readonly string[] Fields = { "tid", "sid", "outSid" };

    private readonly Func<AppConfig> _config;
    private readonly Func<Settings> _settings;
    /// <summary>
    /// UseCookies = false sends the Cookie header below exactly as given rather than through a
    /// cookie container; 15 s bounds each query.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };

    public ErpClient(Func<AppConfig> config, Func<Settings> settings)
    {
        _config = config;
        _settings = settings;
    }

    public async Task<QueryResult> QueryAsync(string number)
    {
        var kw = number.Trim();
        var first = kw.Contains('-') ? "tid"
            : _settings().LogisticsPrefixes.Any(p => kw.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ? "outSid"
            : "sid";
        // false sorts before true, so the guessed field goes first and the rest keep their order,
        // e.g. a prefix match tries outSid, tid, sid.
        foreach (var field in Fields.OrderBy(f => f != first))
        {
            var (list, fail) = await SearchAsync(field, kw);
            // A network or session failure stops the search at once instead of trying the
            // remaining fields.
            if (fail != null) return fail;
            if (list!.Count > 0)
                return new QueryResult { Ok = true, Found = true, Order = list[0], UsedField = field };
        }
        // Ok with Found left false means every field returned an empty list.
        return new QueryResult { Ok = true };
    }

    /// 1 = Cookie 仍有效；0 = 会话过期/未登录；-1 = 网络异常
    public async Task<int> ProbeAsync()
    {
        // With no field filter, any valid list response counts as a live session.
        var (_, fail) = await SearchAsync(null, null);
        return fail == null ? 1 : fail.SessionExpired ? 0 : -1;
    }

    /// 店铺昵称：取查询结果中第一笔订单的店铺名
    public async Task<string?> GetNickNameAsync()
    {
        var (list, _) = await SearchAsync(null, null);
        return list?.FirstOrDefault()?.ShopName;
    }

    private async Task<(List<OrderInfo>? List, QueryResult? Fail)> SearchAsync(string? field, string? kw)
    {
        var cfg = _config();
        if (!cfg.HasCookie) return (null, QueryResult.Fail("未登录快麦，请先登录", session: true));

        var form = new Dictionary<string, string> { ["api_name"] = "trade_search" };
        // userId is sent as a comma-joined list such as "11,22" and is omitted when there are
        // none.
        if (cfg.UserIds.Count > 0) form["userId"] = string.Join(",", cfg.UserIds);
        if (field != null) form[field] = kw!;

        string body;
        bool success;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.ErpBase.TrimEnd('/') + cfg.SearchPath)
            {
                Content = new FormUrlEncodedContent(form),
            };
            req.Headers.TryAddWithoutValidation("Cookie", cfg.Cookie);
            req.Headers.TryAddWithoutValidation("CompanyId", cfg.CompanyId);
            req.Headers.TryAddWithoutValidation("bx-v", cfg.BxV);
            req.Headers.TryAddWithoutValidation("Module-Path", cfg.ModulePath);
            using var resp = await _http.SendAsync(req);
            success = resp.IsSuccessStatusCode;
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception e)
        {
            return (null, QueryResult.Fail("网络异常：" + e.Message));
        }

        // 登录页、跳转、401/403 等非 JSON 应答都视为会话过期
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-2xx status fails even with a valid JSON body; both cases end as session
            // expired.
            if (success && doc.RootElement.TryGetProperty("data", out var data) &&
                data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
                return (list.EnumerateArray().Select(ToOrder).ToList(), null);
        }
        catch (JsonException) { }
        return (null, QueryResult.Fail("会话已过期，请重新登录", session: true));
    }

    /// 应答字段名为 OrderInfo 字段的 camelCase（tid、outSid、shopName…）
    private static OrderInfo ToOrder(JsonElement el)
    {
        var o = new OrderInfo();
        if (el.ValueKind != JsonValueKind.Object) return o;
        foreach (var f in typeof(OrderInfo).GetFields())
        {
            // ShopName maps to the key shopName; numbers are stored as raw text, so every public
            // OrderInfo field must be a string.
            var key = char.ToLowerInvariant(f.Name[0]) + f.Name[1..];
            if (el.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                f.SetValue(o, v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText());
        }
        return o;
    }
}
