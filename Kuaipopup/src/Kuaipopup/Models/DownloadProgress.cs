/*
 * Download progress report: a percent, or -1 when the size is unknown, plus a status line.
 */
namespace Kuaipopup.Models;

public class DownloadProgress
{
    public DownloadProgress() { }
    public DownloadProgress(int percent, string status) { Percent = percent; Status = status; }

    public int Percent { get; set; } = -1; // -1 表示不确定进度
    public string Status { get; set; } = "";
}
