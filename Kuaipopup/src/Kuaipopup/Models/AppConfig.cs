using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kuaipopup.Models;

/// <summary>
/// 与同目录 config.json 一一对应的 erp 连接配置。
/// 新装客户必须在界面粘贴 cookie，否则认为未配置。
/// </summary>
public class AppConfig
{
    /// <summary>
    /// A key missing from config.json keeps the default below. Renaming a JsonPropertyName breaks
    /// files that are already saved.
    /// </summary>
    [JsonPropertyName("erp_base")]
    public string ErpBase { get; set; } = "https://erpb.superboss.cc";

    [JsonPropertyName("search_path")]
    public string SearchPath { get; set; } = "/trade/search";

    /// 完整 Cookie 字符串。
    [JsonPropertyName("cookie")]
    public string Cookie { get; set; } = "";

    [JsonPropertyName("companyid")]
    public string CompanyId { get; set; } = "YOUR_COMPANY_ID";

    [JsonPropertyName("bx_v")]
    public string BxV { get; set; } = "2.5.11";

    /// 多查询页请求路径（如 /trade/searchlist/）。
    [JsonPropertyName("module_path")]
    public string ModulePath { get; set; } = "/trade/searchlist/";

    /// 多查询页用户ID（JSON 数组，与 searchlist 模块 url 中的 user_ids= 对应）
    [JsonPropertyName("user_ids")]
    [JsonConverter(typeof(StringListConverter))]
    public List<string> UserIds { get; set; } = new();

    /// 店铺昵称。
    [JsonPropertyName("nick_name")]
    public string NickName { get; set; } = "";

    /// 是否已配置：Cookie 非空即视为已配置。
    public bool HasCookie => !string.IsNullOrWhiteSpace(Cookie);
}
