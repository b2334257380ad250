/*
 * Runs a setup wizard with two modes: with a /uninstall argument it shows only the uninstall step,
 * and otherwise it collects a base folder and shortcut choices and then installs. InstallAsync
 * works in a fixed order: it makes sure the WebView2 runtime is present, unpacks an embedded zip
 * resource into the chosen folder, and copies the running setup executable into the install folder
 * for later uninstalls. It then adds shortcuts and writes a per-user uninstall registry entry.
 * Uninstall runs through a generated batch script that waits for this process to exit before
 * deleting files, shortcuts and the registry entry. The four step panels share one window, and
 * ShowOnly switches among them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace KuaipopupSetup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Name of the top-level install folder; DoUninstall also checks it to confirm the running
    /// executable sits in an installed copy before deleting anything.
    /// </summary>
    private const string AppFolderName = "快麦拼多多店铺查询";
    private const string AppExeName = "Kuaipopup.exe";
    private const string SetupName = "KuaipopupSetup.exe";
    /// <summary>
    /// Shortcut file name shared by CreateShortcut and the uninstall script, which deletes it from
    /// the desktop and Start Menu by this same name.
    /// </summary>
    private const string LnkName = "快麦订单弹窗.lnk";

    public MainWindow()
    {
        InitializeComponent();

        // The mode is chosen once at startup; the UninstallString written by RegisterUninstall
        // launches the setup copy with exactly this argument.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            ShowOnly(StepUninstall);
        }
        else
        {
            // The default base folder is the per-user Programs directory under local application
            // data; the app folder name is appended later in InstallAsync.
            PathBox.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs");
            ShowOnly(StepConfig);
        }

        BrowseBtn.Click += (_, _) => Browse();
        CancelBtn.Click += (_, _) => Close();
        InstallBtn.Click += async (_, _) => await InstallAsync();
        FinishBtn.Click += (_, _) => Finish();
        UninstallCancelBtn.Click += (_, _) => Close();
        UninstallConfirmBtn.Click += (_, _) => DoUninstall();
    }

    /// <summary>
    /// Exactly one of the four panels is visible after each call; passing any other element
    /// collapses all four.
    /// </summary>
    private void ShowOnly(UIElement visible)
    {
        StepConfig.Visibility = visible == StepConfig ? Visibility.Visible : Visibility.Collapsed;
        StepProgress.Visibility = visible == StepProgress ? Visibility.Visible : Visibility.Collapsed;
        StepDone.Visibility = visible == StepDone ? Visibility.Visible : Visibility.Collapsed;
        StepUninstall.Visibility = visible == StepUninstall ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Browse()
    {
        var dlg = new OpenFolderDialog { Title = "选择安装位置（将在其下创建「快麦拼多多店铺查询」文件夹）" };
        if (dlg.ShowDialog() == true)
            PathBox.Text = dlg.FolderName;
    }

    private void SetProgress(int pct, string text)
    {
        Progress.Value = pct;
        ProgressText.Text = text;
    }

    private async Task InstallAsync()
    {
        var baseDir = PathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(baseDir))
        {
            MessageBox.Show("请选择安装位置。");
            return;
        }

        // exePath assumes the archive unpacks to AppFolderName\Kuaipopup\Kuaipopup.exe, because
        // extraction below targets baseDir rather than installTop; e.g. base ...\Local\Programs
        // gives ...\Local\Programs\<AppFolderName>\Kuaipopup\Kuaipopup.exe.
        var installTop = Path.Combine(baseDir, AppFolderName);
        var exePath = Path.Combine(installTop, "Kuaipopup", AppExeName);
        var setupCopy = Path.Combine(installTop, SetupName);

        ShowOnly(StepProgress);

        try
        {
            // The runtime is handled first, so a failure aborts before any program files are
            // written; exit codes other than 0 and 3010 count as failure.
            if (!IsWebView2Installed())
            {
                SetProgress(2, "正在安装 WebView2 运行时（首次安装需要，请稍候）…");
                // The bootstrapper blocks until it exits, so it runs on a worker thread to keep
                // the window responsive.
                var wv2 = await Task.Run(InstallWebView2);
                if (wv2 != 0 && wv2 != 3010)
                    throw new Exception($"WebView2 运行时安装失败（错误码 {wv2}）。\n可联网后重试，或手动安装 WebView2 Runtime。");
            }

            SetProgress(5, "正在释放安装文件…");
            // A unique temp name avoids clashing with an archive left over from an earlier run.
            var zipPath = Path.Combine(Path.GetTempPath(), $"kuaipopup_install_{Guid.NewGuid():N}.zip");

            var asm = Assembly.GetExecutingAssembly();
            // The first embedded resource ending in .zip is the payload; First throws if there is
            // none, and that lands in the catch below.
            var resName = asm.GetManifestResourceNames()
                .First(n => n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            await using (var rs = asm.GetManifestResourceStream(resName)!)
            await using (var fs = File.Create(zipPath))
                await rs.CopyToAsync(fs);

            SetProgress(35, "正在解压程序文件…");
            Directory.CreateDirectory(baseDir);
            // Overwriting lets a reinstall over an existing copy succeed.
            ZipFile.ExtractToDirectory(zipPath, baseDir, overwriteFiles: true);
            try { File.Delete(zipPath); } catch { }

            SetProgress(62, "正在配置卸载信息…");
            try
            {
                // This copy is what the registry's UninstallString launches; a failed copy is
                // ignored and installation continues.
                File.Copy(Environment.ProcessPath!, setupCopy, overwrite: true);
            }
            catch { }

            SetProgress(75, "正在创建快捷方式…");
            if (DesktopCheck.IsChecked == true)
                CreateShortcut("Desktop", exePath);
            if (StartMenuCheck.IsChecked == true)
                CreateShortcut("StartMenu", exePath);

            SetProgress(90, "正在写入注册表…");
            RegisterUninstall(installTop, exePath, setupCopy);

            SetProgress(100, "安装完成。");
            DoneInfo.Text = $"程序已安装到：\n{installTop}\n\n首次使用请登录快麦，之后复制单号即可自动显示店铺信息。";
            ShowOnly(StepDone);
        }
        catch (Exception ex)
        {
            // Any failure returns to the configuration step; files already extracted stay in
            // place.
            MessageBox.Show($"安装失败：{ex.Message}", "安装错误");
            ShowOnly(StepConfig);
        }
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding, with special naming a shell folder
    /// such as Desktop or StartMenu; every error is swallowed, so a shortcut failure never aborts
    /// installation.
    /// </summary>
    private static void CreateShortcut(string special, string exePath)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            string folder = shell.SpecialFolders(special);
            var lnk = Path.Combine(folder, LnkName);
            dynamic lnkObj = shell.CreateShortcut(lnk);
            lnkObj.TargetPath = exePath;
            lnkObj.WorkingDirectory = Path.GetDirectoryName(exePath);
            // Uses icon index 0 of the executable itself.
            lnkObj.IconLocation = $"{exePath},0";
            lnkObj.Description = "快麦订单弹窗";
            lnkObj.Save();
        }
        catch { }
    }

    private static void RegisterUninstall(string installTop, string exePath, string setupCopy)
    {
        // Written under HKCU, so no machine-wide rights are needed; CreateSubKey opens an existing
        // key, so a reinstall overwrites these values.
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Kuaipopup");
        key.SetValue("DisplayName", "快麦订单弹窗");
        key.SetValue("DisplayVersion", "1.2.0");
        key.SetValue("Publisher", "示例科技");
        key.SetValue("DisplayIcon", exePath);
        key.SetValue("InstallLocation", installTop);
        // The path is quoted because it may contain spaces.
        key.SetValue("UninstallString", $"\"{setupCopy}\" /uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// The runtime counts as present when either machine-wide key, or then the per-user key, has a
    /// non-empty pv value; a missing key gives null and is skipped.
    /// </summary>
    private static bool IsWebView2Installed()
    {
        string[] machineKeys =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
        };
        foreach (var k in machineKeys)
        {
            using var key = Registry.LocalMachine.OpenSubKey(k);
            if (key?.GetValue("pv") is string pv && !string.IsNullOrEmpty(pv))
                return true;
        }
        using var cu = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
        return cu?.GetValue("pv") is string pv2 && !string.IsNullOrEmpty(pv2);
    }

    /// <summary>
    /// Extracts the embedded bootstrapper to a unique temp file, runs it silently with no window
    /// and returns its exit code; finally deletes the temp file whether it succeeded or threw.
    /// </summary>
    private static int InstallWebView2()
    {
        var asm = Assembly.GetExecutingAssembly();
        var resName = asm.GetManifestResourceNames()
            .First(n => n.EndsWith("wv2boot.exe", StringComparison.OrdinalIgnoreCase));
        var exePath = Path.Combine(Path.GetTempPath(), $"wv2boot_{Guid.NewGuid():N}.exe");
        try
        {
            using (var rs = asm.GetManifestResourceStream(resName)!)
            using (var fs = File.Create(exePath))
                rs.CopyTo(fs);

            using var proc = Process.Start(new ProcessStartInfo(exePath, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            proc.WaitForExit();
            return proc.ExitCode;
        }
        finally
        {
            try { File.Delete(exePath); } catch { }
        }
    }

    private void Finish()
    {
        if (LaunchCheck.IsChecked == true)
        {
            // Rebuilds the same path as exePath in InstallAsync; launching is skipped if the file
            // is absent.
            var exe = Path.Combine(PathBox.Text.Trim(), AppFolderName, "Kuaipopup", AppExeName);
            if (File.Exists(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        Close();
    }

    private void DoUninstall()
    {
        // The setup copy lives directly in installTop, so its parent folder must be named
        // AppFolderName; run from anywhere else, uninstall stops here without deleting.
        var installTop = Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(installTop) || !Directory.Exists(installTop) || Path.GetFileName(installTop) != AppFolderName)
        {
            MessageBox.Show("无法确定安装位置，请手动删除。");
            Close();
            return;
        }

        var batPath = Path.Combine(Path.GetTempPath(), $"kuaipopup_uninstall_{Guid.NewGuid():N}.bat");
        var pid = Environment.ProcessId;
        // The script polls tasklist once a second until this process has exited, so its own
        // executable can be removed. It then kills any running app, removes installTop, deletes
        // both shortcuts and the uninstall key, and finally deletes itself through %~f0.
        var lines = new[]
        {
            "@echo off",
            "chcp 65001 >nul",
            ":wait",
            $"tasklist /fi \"pid eq {pid}\" | find \"{pid}\" >nul 2>&1",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >nul",
            "  goto wait",
            ")",
            $"taskkill /f /im {AppExeName} >nul 2>&1",
            $"rmdir /s /q \"{installTop}\"",
            $"del \"%USERPROFILE%\\Desktop\\{LnkName}\" >nul 2>&1",
            $"del \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\{LnkName}\" >nul 2>&1",
            @"reg delete ""HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\Kuaipopup"" /f >nul 2>&1",
            "del \"%~f0\"",
        };
        // CRLF line endings and UTF-8 without a byte-order mark, so the first line reads as @echo
        // off.
        File.WriteAllText(batPath, string.Join("\r\n", lines), new UTF8Encoding(false));

        // The script starts hidden and detached, and the window then closes so the wait loop sees
        // this process end.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{batPath}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        Close();
    }
}
