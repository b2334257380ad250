using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Kuaipopup.Models;
using Kuaipopup.Services;
using Xunit;

namespace Kuaipopup.Tests;

/// <summary>经 UpdateService 检查与下载更新；清单和安装包由测试自己起的本机 HTTP 服务提供。</summary>
public class UpdateServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kp_upd_").FullName;
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _server = new();
    private readonly string _url = $"http://127.0.0.1:{ErpClientTests.FreePort()}/";
    private readonly UpdateService _updater;

    /// 程序用 cmd.exe 启动更新脚本；Windows 以外在 PATH 最前放一个直接退出的 cmd.exe 代替
    static UpdateServiceTests()
    {
        if (OperatingSystem.IsWindows()) return;
        var bin = Directory.CreateTempSubdirectory("kp_cmd_").FullName;
        var cmd = Path.Combine(bin, "cmd.exe");
        File.WriteAllText(cmd, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(cmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public UpdateServiceTests()
    {
        _server.Prefixes.Add(_url);
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                HttpListenerContext c;
                try { c = await _server.GetContextAsync(); } catch { return; }
                if (_files.TryGetValue(c.Request.Url!.AbsolutePath, out var body))
                {
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        });
        _updater = new UpdateService(new ConfigStore(_dir));
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_dir, true);
    }

    private sealed class Reports : IProgress<DownloadProgress>
    {
        public readonly List<int> Percents = new();
        public void Report(DownloadProgress value) => Percents.Add(value.Percent);
    }

    private string Serve(string path, byte[] body)
    {
        _files["/" + path] = body;
        return _url + path;
    }

    [Fact]
    public async Task EmptyLinkIsEmpty()
    {
        var r = await _updater.GetManifestAsync("  ");
        Assert.True(r.Empty);
        Assert.Null(r.Error);
    }

    [Theory]
    [InlineData("<html>404</html>")]
    [InlineData("[1,2]")]
    [InlineData("{\"version\":\"1.3.0\",\"url\":\"u\",\"md5\":\"m\"}")]
    [InlineData("{\"version\":\"1.3.0\",\"url\":\"\",\"md5\":\"\",\"desc\":\"\"}")]
    [InlineData("{\"version\":\"\",\"url\":\"u\",\"md5\":\"\",\"desc\":\"\"}")]
    public async Task BadManifestGivesTheFriendlyError(string body)
    {
        var r = await _updater.GetManifestAsync(Serve("version.json", body.Select(c => (byte)c).ToArray()));
        Assert.Equal("更新链接错误，请检查", r.Error);
        Assert.Null(r.Manifest);
    }

    [Fact]
    public async Task GoodManifestIsRead()
    {
        var json = "{\"version\":\"1.3.0\",\"url\":\"\",\"md5\":\"\",\"desc\":\"修复若干问题\",\"single_url\":\"http://x/k.exe\",\"single_md5\":\"ab\"}";
        var r = await _updater.GetManifestAsync(Serve("version.json", System.Text.Encoding.UTF8.GetBytes(json)));
        Assert.Null(r.Error);
        Assert.Equal("1.3.0", r.Manifest!.Version);
        Assert.Equal("修复若干问题", r.Manifest.Desc);
        Assert.Equal("http://x/k.exe", r.Manifest.SingleUrl);
    }

    [Theory]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.0.9", "1.0.10", false)]
    public void VersionGreaterComparesNumericParts(string a, string b, bool greater)
    {
        Assert.Equal(greater, UpdateService.VersionGreater(a, b));
    }

    [Theory]
    [InlineData(false, "更新清单缺少下载地址 url")]
    [InlineData(true, "更新清单未提供 single_url，单文件版无法更新")]
    public async Task MissingAddressForThisKindOfBuild(bool singleFile, string msg)
    {
        if (!singleFile) File.WriteAllText(Path.Combine(_dir, "Kuaipopup.dll"), "");
        var m = new UpdateManifest { Version = "1.3.0", Url = singleFile ? "http://x/p.zip" : "", SingleUrl = singleFile ? "" : "http://x/k.exe" };
        Assert.Equal(singleFile, _updater.IsSingleFile);
        Assert.Equal((false, msg), await _updater.ApplyAsync(m, null));
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef", "安装包 MD5 校验失败，已中止")]
    [InlineData("", "更新清单缺少 MD5 校验值，已中止")]
    public async Task PackageWithWrongOrMissingMd5IsRefused(string md5, string msg)
    {
        File.WriteAllText(Path.Combine(_dir, "Kuaipopup.dll"), "");
        var m = new UpdateManifest { Version = "1.3.0", Url = Serve("p.zip", Zip()), Md5 = md5 };
        Assert.Equal((false, msg), await _updater.ApplyAsync(m, null));
        Assert.False(File.Exists(Path.Combine(_dir, "_do_update.bat")));
    }

    [Fact]
    public async Task GoodPackageIsDownloadedCheckedAndLaidOutForTheScript()
    {
        File.WriteAllText(Path.Combine(_dir, "Kuaipopup.dll"), "");
        var zip = Zip();
        var m = new UpdateManifest { Version = "1.3.0", Url = Serve("p.zip", zip), Md5 = Convert.ToHexString(MD5.HashData(zip)) };
        var reports = new Reports();

        var (ok, msg) = await _updater.ApplyAsync(m, reports);

        Assert.True(ok, msg);
        Assert.Equal(0, reports.Percents[0]);
        Assert.Contains(100, reports.Percents);
        var payload = Path.Combine(_dir, "_update_tmp", "Kuaipopup");
        Assert.Equal("new", File.ReadAllText(Path.Combine(payload, "Kuaipopup.dll")));
        Assert.Contains($"set \"SRC={payload}\"", File.ReadAllText(Path.Combine(_dir, "_do_update.bat")));
        Assert.False(File.Exists(Path.Combine(_dir, "_update_pkg.zip")));
    }

    [Fact]
    public async Task SingleFileBuildDownloadsTheExe()
    {
        var exe = new byte[200_000];
        Random.Shared.NextBytes(exe);
        var m = new UpdateManifest { Version = "1.3.0", SingleUrl = Serve("k.exe", exe), SingleMd5 = Convert.ToHexString(MD5.HashData(exe)) };

        var (ok, msg) = await _updater.ApplyAsync(m, null);

        Assert.True(ok, msg);
        var newExe = Path.Combine(_dir, "_update_new.exe");
        Assert.Equal(exe, File.ReadAllBytes(newExe));
        Assert.Contains($"set \"NEW={newExe}\"", File.ReadAllText(Path.Combine(_dir, "_do_update.bat")));
    }

    /// 多文件版更新包：带一层 Kuaipopup/ 子目录
    private static byte[] Zip()
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using var w = new StreamWriter(z.CreateEntry("Kuaipopup/Kuaipopup.dll").Open());
            w.Write("new");
        }
        return ms.ToArray();
    }
}
