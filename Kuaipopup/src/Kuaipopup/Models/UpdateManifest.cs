/*
 * Shape of the remote update manifest and the result of fetching it.
 */
using System.Text.Json.Serialization;

namespace Kuaipopup.Models;

/// <summary>update_url 指向的远程 JSON 清单结构。</summary>
public class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    /// <summary>
    /// Hex digest, compared after trimming and without regard to case against ComputeMd5's
    /// lowercase output.
    /// </summary>
    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = "";

    [JsonPropertyName("desc")]
    public string Desc { get; set; } = "";

    /// 单文件版下载地址（仅含单文件 exe，避免依赖 7-Zip/PowerShell 解压）
    [JsonPropertyName("single_url")]
    public string SingleUrl { get; set; } = "";

    /// 单文件版下载包 MD5
    [JsonPropertyName("single_md5")]
    public string SingleMd5 { get; set; } = "";
}

/// <summary>
/// Each factory sets exactly one outcome: Empty, Error or Manifest. The other members keep their
/// defaults.
/// </summary>
public class ManifestResult
{
    /// 空链接：友好未配置提示（不用报错色）
    public bool Empty;

    /// 非空时为中文错误，已是友好短句
    public string? Error;

    /// <summary>
    /// Set only by Ok; it is null for the empty-link and error cases.
    /// </summary>
    public UpdateManifest? Manifest;

    public static ManifestResult EmptyLink() => new() { Empty = true };
    public static ManifestResult Bad(string err) => new() { Error = err };
    public static ManifestResult Ok(UpdateManifest m) => new() { Manifest = m };
}
