using System.Text.RegularExpressions;
using System.Windows;
using Kuaipopup.Models;
using Kuaipopup.Windows;

namespace Kuaipopup.Services;

/// <summary>复制内容像单号时查询快麦，并按设置的位置弹出卡片。</summary>
public class PopupManager
{
    // 单个单号：可带字母前缀（物流单号），其余为数字与 '-'（订单号），至少 6 位
    private static readonly Regex NumberLike = new(@"^[A-Za-z]{0,6}\d[\d-]{5,}$");

    private readonly ErpClient _erp;
    private readonly ConfigStore _store;

    public PopupManager(ErpClient erp, ConfigStore store)
    {
        _erp = erp;
        _store = store;
    }

    public async Task OnCopied(string text)
    {
        var s = _store.Settings;
        var kw = text.Trim();
        // The pattern allows up to 6 leading letters, then a digit and at least 5 more digits or
        // dashes: SF1234567890 and 123-4567 match, 12345 does not.
        if (!s.PopupEnabled || !NumberLike.IsMatch(kw)) return;

        var res = await _erp.QueryAsync(kw);
        var kind = res.UsedField switch { "tid" => "订单号", "outSid" => "物流单号", "sid" => "发货单号", _ => "单号" };
        new PopupWindow().Present(kind, kw, res, s, size => Place(s, size), null);
    }

    /// 鼠标旁 / 屏幕角落 / 随机位置（坐标为 WPF 设备无关单位）
    private static Point Place(Settings s, Size size)
    {
        var wa = SystemParameters.WorkArea;
        const double gap = 12;
        double right = wa.Right - size.Width - gap, bottom = wa.Bottom - size.Height - gap;
        switch (s.PopupPosition)
        {
            case "corner":
                return new Point(s.PopupCorner.EndsWith("left") ? wa.Left + gap : right,
                                 s.PopupCorner.StartsWith("top") ? wa.Top + gap : bottom);
            case "random":
                // Max(0, …) keeps the random range non-negative when the popup is larger than the
                // work area.
                return new Point(wa.Left + gap + Random.Shared.NextDouble() * Math.Max(0, right - wa.Left - gap),
                                 wa.Top + gap + Random.Shared.NextDouble() * Math.Max(0, bottom - wa.Top - gap));
            default:
                var px = System.Windows.Forms.Cursor.Position;
                // Cursor.Position is in physical pixels; dividing by the pixel/DIP ratio converts
                // it, e.g. 1920/1280 = 1.5 turns x 1500 into 1000, then +16.
                var scale = System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width / SystemParameters.PrimaryScreenWidth;
                // Math.Clamp throws when min > max, so each upper bound is raised to at least its
                // lower bound.
                return new Point(Math.Clamp(px.X / scale + 16, wa.Left, Math.Max(wa.Left, right)),
                                 Math.Clamp(px.Y / scale + 16, wa.Top, Math.Max(wa.Top, bottom)));
        }
    }
}
