/*
 * Checks for and installs updates. GetManifestAsync fetches the manifest with a 15-second limit,
 * checks the required keys with JsonDocument and then deserializes it. Failures come back as
 * Chinese messages, not exceptions. ApplyAsync picks the single-exe or zip package by whether
 * Kuaipopup.dll sits in BaseDir, streams it to disk with progress and checks its MD5, and for a
 * zip extracts it into _update_tmp. It then writes a batch script and runs it hidden. The script
 * waits for this process to exit, so the app has to close after a successful result before files
 * are replaced and the exe restarts.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kuaipopup.Models;

namespace Kuaipopup.Services;

/// <summary>
/// 检查并下载更新：远程 version.json → 下载 → MD5 校验 → 解压 → 写 bat 自动替换重启。
/// </summary>
public class UpdateService
{
    // 这些项目在升级时保留，不被覆盖（配置/日志/自更新工件）
    private static readonly string[] ProtectFiles =
        { "config.json", "settings.json", "VERSION", "README.md", "使用说明.txt" };
    /// <summary>
    /// Directory names passed to robocopy /XD, so they are skipped during the copy.
    /// </summary>
    private static readonly string[] ProtectDirs =
        { ".webview2-profile", "_backup", "_shots", "_update_tmp" };

    /// <summary>
    /// Case-insensitive binding also accepts keys like 'Version', but the JsonDocument check before
    /// it uses exact lowercase names.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestReadOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly ConfigStore _store;
    /// <summary>
    /// Shared client with a 60-second timeout. The manifest fetch and the download also use their
    /// own 15- and 300-second linked tokens.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public UpdateService(ConfigStore store) => _store = store;

    /// 当前是否单文件版（无程序集 dll）
    public bool IsSingleFile =>
        !File.Exists(Path.Combine(_store.BaseDir, "Kuaipopup.dll"));

    /// 拉取更新清单，不抛异常，返回中文错误
    public async Task<ManifestResult> GetManifestAsync(string? url, CancellationToken ct = default)
    {
        // A blank link is not an error: EmptyLink lets the UI show a neutral not-configured state.
        if (string.IsNullOrWhiteSpace(url))
            return ManifestResult.EmptyLink();

        string body;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Limits the whole fetch, body included, to 15 seconds. The caller's token can still
            // cancel earlier.
            linked.CancelAfter(TimeSpan.FromSeconds(15));
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, linked.Token);
            body = await resp.Content.ReadAsStringAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // Both the 15-second timeout and cancellation by the caller land here and are reported
            // alike as a timeout.
            return ManifestResult.Bad("更新检查超时，请检查网络或更新链接");
        }
        catch (Exception e)
        {
            return ManifestResult.Bad("更新链接错误：" + e.Message);
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(body);
        }
        catch
        {
            return ManifestResult.Bad("更新链接错误，请检查");
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return ManifestResult.Bad("更新链接错误，请检查");

            // All four keys must exist, even with empty values, so a manifest without desc is
            // rejected.
            foreach (var f in new[] { "version", "url", "md5", "desc" })
            {
                if (!root.TryGetProperty(f, out _))
                    return ManifestResult.Bad("更新链接错误，请检查");
            }

            if (string.IsNullOrWhiteSpace(root.TryGetProperty("version", out var vEl) ? vEl.GetString() : ""))
                return ManifestResult.Bad("更新链接错误，请检查");
            var packageUrl = root.TryGetProperty("url", out var uEl) ? uEl.GetString() ?? "" : "";
            var singleUrl = root.TryGetProperty("single_url", out var suEl) ? suEl.GetString() ?? "" : "";
            // At least one package link is required, so a manifest with only single_url passes
            // even though url is empty.
            if (string.IsNullOrWhiteSpace(packageUrl) && string.IsNullOrWhiteSpace(singleUrl))
                return ManifestResult.Bad("更新链接错误，请检查");
        }

        // Second, typed parse of the same body. The JsonDocument pass above only validates it.
        var m = JsonSerializer.Deserialize<UpdateManifest>(body, ManifestReadOpts);
        if (m is null)
            return ManifestResult.Bad("更新链接错误，请检查");
        return ManifestResult.Ok(m);
    }

    /// 下载并校验更新包，返回 (ok, msg)。多文件版下载 zip 整包覆盖替换；
    /// 单文件版下载 exe 直接覆盖自身 exe（避免依赖 7-Zip/PowerShell 解压 IL 压缩包）。
    public async Task<(bool Ok, string Msg)> ApplyAsync(UpdateManifest m, IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        // The package follows the dll check, e.g. a folder install downloads Url and checks Md5,
        // and a lone exe uses SingleUrl and SingleMd5.
        bool single = IsSingleFile;
        string downloadUrl = single ? m.SingleUrl : m.Url;
        string expectMd5 = single ? m.SingleMd5 : m.Md5;
        if (string.IsNullOrWhiteSpace(downloadUrl))
            return (false, single ? "更新清单未提供 single_url，单文件版无法更新" : "更新清单缺少下载地址 url");
        // An update without a checksum is refused before anything is written to disk.
        if (string.IsNullOrWhiteSpace(expectMd5))
            return (false, "更新清单缺少 MD5 校验值，已中止");

        var tmpDir = Path.Combine(_store.BaseDir, "_update_tmp");
        // The package sits in BaseDir, not in _update_tmp, so clearing that folder cannot remove
        // it.
        var pkgPath = Path.Combine(_store.BaseDir, single ? "_update_new.exe" : "_update_pkg.zip");

        try
        {
            // Leftovers from an earlier attempt are cleared so extraction starts empty. The
            // single-file path removes a stale folder but does not recreate it.
            if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
            if (!single) Directory.CreateDirectory(tmpDir);

            progress?.Report(new DownloadProgress(0, "正在下载更新…"));

            // The file stream closes at the end of this block, before ComputeMd5 reopens the file.
            using (var fs = File.Create(pkgPath))
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(TimeSpan.FromSeconds(300));
                // ResponseHeadersRead lets the body be read in 80 KB chunks, so the whole package
                // is never buffered in memory.
                using var resp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength;

                using var stream = await resp.Content.ReadAsStreamAsync(linked.Token);
                var buf = new byte[81920];
                long got = 0;
                int lastPct = -1;
                int n;
                while ((n = await stream.ReadAsync(buf, linked.Token)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), linked.Token);
                    got += n;
                    if (total is > 0)
                    {
                        // e.g. 4,000,000 of 16,000,000 bytes gives 25. A report fires only when
                        // the whole percent changes. Values above 100, when more bytes arrive than
                        // Content-Length, are dropped.
                        var pct = (int)(got * 100 / total.Value);
                        if (pct != lastPct && pct <= 100)
                        {
                            lastPct = pct;
                            progress?.Report(new DownloadProgress(pct, "正在下载更新…"));
                        }
                    }
                    else
                    {
                        // Without a Content-Length, every chunk reports -1, the indeterminate
                        // value.
                        progress?.Report(new DownloadProgress(-1, "正在下载更新…"));
                    }
                }
            }

            progress?.Report(new DownloadProgress(100, single ? "下载完成，准备安装…" : "下载完成，正在解压…"));

            if (!string.IsNullOrWhiteSpace(expectMd5))
            {
                var actual = ComputeMd5(pkgPath);
                if (!actual.Equals(expectMd5.Trim(), StringComparison.OrdinalIgnoreCase))
                    return (false, "安装包 MD5 校验失败，已中止");
            }

            if (single)
            {
                WriteSingleUpdateBat(pkgPath);
            }
            else
            {
                // Passing true lets entries overwrite files of the same name left in the folder.
                ZipFile.ExtractToDirectory(pkgPath, tmpDir, true);

                progress?.Report(new DownloadProgress(100, "正在应用更新…"));

                // 包内可能有一层子目录（如 Kuaipopup/），定位含 Kuaipopup.dll 或 .exe 的真正载荷目录
                var src = ResolvePayloadDir(tmpDir);
                WriteUpdateBat(src);
            }

            // Success means only that the script is running. It waits for this process to exit
            // before copying.
            return (true, "更新已下载完成，程序将自动关闭并重启");
        }
        catch (Exception e)
        {
            // HTTP, I/O, zip and cancellation errors all become a failure message, and nothing is
            // thrown to the caller.
            return (false, "更新失败：" + e.Message);
        }
        finally
        {
            // 单文件版保留 _update_new.exe，供更新脚本复制回自身路径后再删除
            if (!single)
                try { if (File.Exists(pkgPath)) File.Delete(pkgPath); } catch { }
        }
    }

    /// 在解压临时目录里定位含载荷文件（Kuaipopup.dll 或 Kuaipopup.exe）的目录
    private static string ResolvePayloadDir(string root)
    {
        // The root wins if it holds the payload. Otherwise the shortest matching path is taken,
        // e.g. tmp/Kuaipopup over tmp/Kuaipopup/bin.
        if (IsPayloadDir(root)) return root;
        var dirs = Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                            .Where(IsPayloadDir)
                            .OrderBy(d => d.Length)
                            .ToList();
        // With no match the root is used, and the script copies it as it is.
        return dirs.Count > 0 ? dirs[0] : root;
    }

    private static bool IsPayloadDir(string d) =>
        File.Exists(Path.Combine(d, "Kuaipopup.dll")) ||
        File.Exists(Path.Combine(d, "Kuaipopup.exe"));

    /// 多文件版：生成覆盖 + 重启脚本，检测本进程退出后 robocopy 替换整包
    private void WriteUpdateBat(string srcDir)
    {
        int myPid = Environment.ProcessId;
        // Without the trim, a trailing backslash would sit directly before the closing quote in
        // "%DST%", where robocopy reads \" as an escaped quote.
        var dst = _store.BaseDir.TrimEnd('\\');
        // The restart target is the running process name plus .exe inside DST.
        var exeName = Process.GetCurrentProcess().ProcessName + ".exe";

        // 保护项转成 /XF 的文件名 + *.log
        string xf = string.Join(" ", ProtectFiles) + " *.log";
        string xd = string.Join(" ", ProtectDirs);

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // Code page 65001 lets the script handle UTF-8 paths such as Chinese folder names, which
        // matches the BOM-less UTF-8 file written below.
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine($"set \"DST={dst}\"");
        sb.AppendLine($"set \"SRC={srcDir}\"");
        // 等本进程退出
        sb.AppendLine(":wait");
        // find sets errorlevel 0 while the pid is still listed, so the loop polls once a second
        // until this process has exited and its files are free.
        sb.AppendLine($"tasklist /fi \"pid eq {myPid}\" | find \"{myPid}\" >nul 2>&1");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("  timeout /t 1 /nobreak >nul");
        sb.AppendLine("  goto wait");
        sb.AppendLine(")");
        // 覆盖复制，保留保护项
        sb.AppendLine($"robocopy \"%SRC%\" \"%DST%\" /E /XF {xf} /XD {xd} >nul 2>&1");
        // 重启
        sb.AppendLine($"start \"\" \"%DST%\\{exeName}\"");
        // 清理
        sb.AppendLine("rmdir /s /q \"%SRC%\" >nul 2>&1");
        // %~f0 is the script's own full path, so the batch deletes itself last.
        sb.AppendLine("del \"%~f0\"");
        sb.AppendLine("endlocal");
        var bat = Path.Combine(_store.BaseDir, "_do_update.bat");
        // No BOM: cmd would read a BOM as part of the first command.
        File.WriteAllText(bat, sb.ToString(), new UTF8Encoding(false));
        // The path gets an extra pair of quotes so that cmd's quote stripping keeps paths with
        // spaces intact. No window is shown.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"\"" + bat + "\"\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false,
        });
    }

    /// 单文件版：下载的 exe 覆盖当前 exe，再重启
    private void WriteSingleUpdateBat(string newExePath)
    {
        int myPid = Environment.ProcessId;
        // The running exe's full path is the file the script overwrites.
        var dst = Process.GetCurrentProcess().MainModule!.FileName!;

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("setlocal");
        sb.AppendLine($"set \"DST={dst}\"");
        sb.AppendLine($"set \"NEW={newExePath}\"");
        sb.AppendLine(":wait");
        sb.AppendLine($"tasklist /fi \"pid eq {myPid}\" | find \"{myPid}\" >nul 2>&1");
        sb.AppendLine("if not errorlevel 1 (");
        sb.AppendLine("  timeout /t 1 /nobreak >nul");
        sb.AppendLine("  goto wait");
        sb.AppendLine(")");
        // copy /y overwrites without prompting. It can replace the exe only after the wait loop
        // has seen the process exit.
        sb.AppendLine("copy /y \"%NEW%\" \"%DST%\" >nul 2>&1");
        sb.AppendLine("start \"\" \"%DST%\"");
        // The script removes the downloaded exe here, which is why ApplyAsync's cleanup keeps it
        // for single-file updates.
        sb.AppendLine("del \"%NEW%\" >nul 2>&1");
        sb.AppendLine("del \"%~f0\"");
        sb.AppendLine("endlocal");
        var bat = Path.Combine(_store.BaseDir, "_do_update.bat");
        File.WriteAllText(bat, sb.ToString(), new UTF8Encoding(false));
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"\"" + bat + "\"\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false,
        });
    }

    private static string ComputeMd5(string path)
    {
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(path);
        var hash = md5.ComputeHash(fs);
        var sb = new StringBuilder();
        // Two lowercase hex digits per byte, which gives 32 characters for the 16-byte MD5 hash.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static int[] Parts(string ver)
    {
        // Only the first three segments count, and missing or non-numeric ones stay 0, e.g. '1.2'
        // and '1.2.x' both give [1,2,0].
        int[] p = new int[3];
        var seg = ver.Split('.');
        for (int i = 0; i < Math.Min(3, seg.Length); i++)
            int.TryParse(seg[i], out p[i]);
        return p;
    }

    /// 版本号比较：a 是否大于 b（按数字段逐段比较，如 1.0.9 < 1.0.10）
    public static bool VersionGreater(string a, string b)
    {
        // e.g. a=1.0.10 and b=1.0.9 tie on the first two segments, then 10 > 9 returns true. Equal
        // versions, or ones that differ only after the third segment, return false.
        var pa = Parts(a);
        var pb = Parts(b);
        for (int i = 0; i < 3; i++)
        {
            if (pa[i] != pb[i]) return pa[i] > pb[i];
        }
        return false;
    }
}
