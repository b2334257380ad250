/*
 * Settings read from and written to settings.json with System.Text.Json, with the style options
 * nested under the "style" key. Property initializers supply the defaults, so keys missing from a
 * file keep these values. That holds inside the nested style object too.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kuaipopup.Models;

/// <summary>
/// 与 settings.json 对应的全部用户可调项（字段名为 snake_case）。
/// </summary>
public class Settings
{
    [JsonPropertyName("popup_enabled")]
    public bool PopupEnabled { get; set; } = true;

    /// <summary>
    /// Milliseconds; the default 8000 is eight seconds.
    /// </summary>
    [JsonPropertyName("popup_duration_ms")]
    public int PopupDurationMs { get; set; } = 8000;

    [JsonPropertyName("show_amount")]
    public bool ShowAmount { get; set; } = true;

    [JsonPropertyName("show_status")]
    public bool ShowStatus { get; set; } = true;

    [JsonPropertyName("show_remark")]
    public bool ShowRemark { get; set; } = false;

    // guide_seen：用户已看过「软件使用指引」，启动时不再弹出
    [JsonPropertyName("guide_seen")]
    public bool GuideSeen { get; set; } = false;

    /// <summary>
    /// Stored as plain text with no validation here, so any string round-trips unchanged.
    /// </summary>
    [JsonPropertyName("popup_position")]
    public string PopupPosition { get; set; } = "mouse"; // "mouse" 或 "corner"

    [JsonPropertyName("popup_corner")]
    public string PopupCorner { get; set; } = "bottom-right"; // 四角之一

    /// <summary>
    /// A missing "style" object keeps a default PopupStyle. A partial one fills only the keys it
    /// has.
    /// </summary>
    [JsonPropertyName("style")]
    public PopupStyle Style { get; set; } = new();

    /// <summary>
    /// When the JSON has logistics_prefixes, deserialization replaces this list and does not merge
    /// with the five defaults. An empty JSON array gives an empty list.
    /// </summary>
    [JsonPropertyName("logistics_prefixes")]
    public List<string> LogisticsPrefixes { get; set; } = new() { "S", "DPK", "JT", "JDVE", "SF" };

    // 更新链接
    [JsonPropertyName("update_url")]
    public string UpdateUrl { get; set; } =
        "https://update-server.example/version.json";
}

/// <summary>弹窗样式。颜色为 #RRGGBB 字符串，WPF 侧由 ColorConverter.ConvertFromString 解析。</summary>
public class PopupStyle
{
    [JsonPropertyName("radius")]
    public int Radius { get; set; } = 14;

    /// <summary>
    /// Colours are kept as text. Nothing here checks them, so an unparsable value stays in the file
    /// as written.
    /// </summary>
    [JsonPropertyName("bg")]
    public string Bg { get; set; } = "#FFFFFF";

    [JsonPropertyName("border")]
    public string Border { get; set; } = "#ECEEF1";

    [JsonPropertyName("label_color")]
    public string LabelColor { get; set; } = "#9CA3AF";

    [JsonPropertyName("kw_color")]
    public string KwColor { get; set; } = "#4B5563";

    [JsonPropertyName("main_color")]
    public string MainColor { get; set; } = "#2563EB";

    [JsonPropertyName("amount_color")]
    public string AmountColor { get; set; } = "#FF5454";

    [JsonPropertyName("status_color")]
    public string StatusColor { get; set; } = "#6B7280";

    [JsonPropertyName("font_family")]
    public string FontFamily { get; set; } = "Microsoft YaHei UI";

    /// <summary>
    /// Font sizes are integers, so a fractional number in the JSON makes deserialization fail.
    /// </summary>
    [JsonPropertyName("font_size_label")]
    public int FontSizeLabel { get; set; } = 9;

    [JsonPropertyName("font_size_kw")]
    public int FontSizeKw { get; set; } = 12;

    [JsonPropertyName("font_size_main")]
    public int FontSizeMain { get; set; } = 17;

    [JsonPropertyName("font_size_sub")]
    public int FontSizeSub { get; set; } = 10;
}
