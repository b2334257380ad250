using System.IO;
using System.Text.Json;
using Kuaipopup.Models;

namespace Kuaipopup.Services;

/// <summary>
/// 程序目录下 config.json（erp 连接）与 settings.json（用户设置）的读写；文件不存在时用默认值。
/// </summary>
public class ConfigStore
{
    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };

    /// 程序所在目录（配置、WebView2 资料、更新临时文件都放这里）
    public string BaseDir { get; }

    /// <summary>
    /// These are single instances for the process lifetime; ErpClient reads them through delegates,
    /// so edits are seen without reloading.
    /// </summary>
    public AppConfig Config { get; }
    public Settings Settings { get; }

    /// 当前程序版本，三段式（如 1.2.0）
    public string Version => typeof(ConfigStore).Assembly.GetName().Version!.ToString(3);

    public ConfigStore(string? baseDir = null)
    {
        BaseDir = baseDir ?? AppContext.BaseDirectory;
        Config = Load<AppConfig>("config.json");
        Settings = Load<Settings>("settings.json");
    }

    public void SaveConfig() => Save("config.json", Config);
    public void SaveSettings() => Save("settings.json", Settings);

    private T Load<T>(string name) where T : new()
    {
        var path = Path.Combine(BaseDir, name);
        if (!File.Exists(path)) return new T();
        // A missing file or a literal null gives defaults; malformed JSON throws a JsonException
        // to the caller.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
    }

    private void Save<T>(string name, T value) =>
        File.WriteAllText(Path.Combine(BaseDir, name), JsonSerializer.Serialize(value, WriteOpts));
}
