using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Dashboards.Hosting;

internal sealed class CoreWebView2DownloadOperationAdapter : IDashboardDownloadOperation
{
    public CoreWebView2DownloadOperationAdapter(CoreWebView2DownloadOperation operation) => throw new NotImplementedException();
    public event EventHandler? StateChanged;
    public string Uri => throw new NotImplementedException();
    public string ResultFilePath => throw new NotImplementedException();
    public string MimeType => throw new NotImplementedException();
    public DashboardDownloadState State => throw new NotImplementedException();
    public string InterruptReason => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
