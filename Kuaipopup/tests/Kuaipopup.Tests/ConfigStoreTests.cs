using Kuaipopup.Models;
using Kuaipopup.Services;
using Xunit;

namespace Kuaipopup.Tests;

public class ConfigStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("kp_cfg_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedConfigAndSettingsSurviveAFreshStore()
    {
        var store = new ConfigStore(_dir);
        store.Config.Cookie = "a=1; b=2";
        store.Config.UserIds = new() { "100001", "100002" };
        store.Settings.PopupEnabled = false;
        store.Settings.PopupPosition = "corner";
        store.Settings.Style.MainColor = "#112233";
        store.Settings.LogisticsPrefixes = new() { "YT" };
        store.SaveConfig();
        store.SaveSettings();

        var disk = File.ReadAllText(Path.Combine(_dir, "settings.json"));
        Assert.Contains("\"popup_enabled\": false", disk);
        Assert.Contains("\"main_color\": \"#112233\"", disk);
        Assert.Contains("\"user_ids\": [", File.ReadAllText(Path.Combine(_dir, "config.json")));

        var again = new ConfigStore(_dir);
        Assert.Equal("a=1; b=2", again.Config.Cookie);
        Assert.True(again.Config.HasCookie);
        Assert.Equal(new[] { "100001", "100002" }, again.Config.UserIds);
        Assert.False(again.Settings.PopupEnabled);
        Assert.Equal("corner", again.Settings.PopupPosition);
        Assert.Equal("#112233", again.Settings.Style.MainColor);
        Assert.Equal(new[] { "YT" }, again.Settings.LogisticsPrefixes);
    }

    [Fact]
    public void MissingFilesGiveDefaults()
    {
        var store = new ConfigStore(_dir);
        Assert.False(store.Config.HasCookie);
        Assert.Equal("/trade/search", store.Config.SearchPath);
        Assert.True(store.Settings.PopupEnabled);
        Assert.Equal(8000, store.Settings.PopupDurationMs);
        Assert.Matches(@"^\d+\.\d+\.\d+$", store.Version);
    }

    [Theory]
    [InlineData("\"100001, 100002\"")]
    [InlineData("[\"100001\",\"100002\"]")]
    public void UserIdsReadFromStringOrArray(string userIds)
    {
        File.WriteAllText(Path.Combine(_dir, "config.json"), "{\"cookie\":\"x=1\",\"user_ids\":" + userIds + "}");
        Assert.Equal(new[] { "100001", "100002" }, new ConfigStore(_dir).Config.UserIds);
    }

    [Theory]
    [InlineData("299.9=原价 329.9", "", "实付 ¥299.90")]
    [InlineData("¥9999", "", "¥9999")]
    [InlineData("", "128.5", "实付 ¥128.50")]
    [InlineData("", "待定", "实付 待定")]
    [InlineData("", "", "")]
    public void AmountLinePrefersDisplayThenPayment(string display, string payment, string expected)
    {
        Assert.Equal(expected, new OrderInfo { PaymentDisplay = display, Payment = payment }.AmountLine);
    }
}
