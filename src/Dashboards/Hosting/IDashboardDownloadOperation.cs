/*
 * Disposable handle to one download that exposes its source URI, result path, MIME type, state and
 * interrupt reason, raises StateChanged, and can be cancelled.
 */
namespace AgentDashboard.Dashboards.Hosting;

public interface IDashboardDownloadOperation : IDisposable
{
    event EventHandler? StateChanged;

    string Uri { get; }
    string ResultFilePath { get; }
    string MimeType { get; }
    DashboardDownloadState State { get; }
    string InterruptReason { get; }

    void Cancel();
}
