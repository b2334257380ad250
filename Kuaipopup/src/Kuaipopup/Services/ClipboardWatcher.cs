using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Kuaipopup.Services;

/// <summary>监听 Windows 剪贴板：隐藏的消息窗口注册剪贴板格式监听，复制文本时触发 TextCopied。</summary>
public sealed class ClipboardWatcher : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// With HWND_MESSAGE (-3) as parent the window is message-only: it is invisible but still
    /// receives WM_CLIPBOARDUPDATE.
    /// </summary>
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private HwndSource? _source;

    public event Action<string>? TextCopied;

    public void Start()
    {
        _source = new HwndSource(new HwndSourceParameters("KuaipopupClipboard") { ParentWindow = HWND_MESSAGE });
        _source.AddHook(WndProc);
        AddClipboardFormatListener(_source.Handle);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
        {
            string? text = null;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { } // 剪贴板被其它程序占用时跳过
            // Only non-blank text is passed on; image or file copies and whitespace-only text are
            // ignored.
            if (!string.IsNullOrWhiteSpace(text)) TextCopied?.Invoke(text);
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_source == null) return;
        // The listener is removed while the handle still exists, and only then is the window
        // destroyed.
        RemoveClipboardFormatListener(_source.Handle);
        _source.Dispose();
        _source = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
