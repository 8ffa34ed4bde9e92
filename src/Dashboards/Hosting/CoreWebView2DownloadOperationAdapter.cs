/*
 * Presents a WebView2 download operation to the host: its URI, target path, MIME type and state,
 * with StateChanged forwarded until Dispose unsubscribes.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Dashboards.Hosting;

internal sealed class CoreWebView2DownloadOperationAdapter : IDashboardDownloadOperation
{
    private readonly CoreWebView2DownloadOperation _operation;

    public CoreWebView2DownloadOperationAdapter(CoreWebView2DownloadOperation operation)
    {
        _operation = operation;
        _operation.StateChanged += OperationOnStateChanged;
    }

    public event EventHandler? StateChanged;
    public string Uri => _operation.Uri;
    public string ResultFilePath => _operation.ResultFilePath;
    public string MimeType => _operation.MimeType;
    // Both enums list InProgress, Interrupted and Completed in the same order.
    public DashboardDownloadState State => (DashboardDownloadState)_operation.State;
    public string InterruptReason => _operation.InterruptReason.ToString();
    public void Cancel() => _operation.Cancel();
    public void Dispose() => _operation.StateChanged -= OperationOnStateChanged;

    private void OperationOnStateChanged(object? sender, object args) => StateChanged?.Invoke(this, EventArgs.Empty);
}
