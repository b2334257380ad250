using System.Windows;
using Kuaipopup.Models;

namespace Kuaipopup.Windows;

/// <summary>更新下载进度：进度条 + 状态文字（Percent 为 -1 时显示为不确定进度）。</summary>
public partial class ProgressDialog : Window
{
    public ProgressDialog() => InitializeComponent();

    public static ProgressDialog Show(Window owner)
    {
        var d = new ProgressDialog { Owner = owner };
        d.Show();
        return d;
    }

    public void Report(DownloadProgress p)
    {
        Bar.IsIndeterminate = p.Percent < 0;
        if (p.Percent >= 0) Bar.Value = p.Percent;
        StatusText.Text = p.Status;
    }
}
