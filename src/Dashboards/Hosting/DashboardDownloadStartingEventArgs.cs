using AgentDashboard.Dashboards.Popups;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardDownloadStartingEventArgs : EventArgs
{
    public DashboardDownloadStartingEventArgs(string uriString, string? suggestedFileName, string mimeType, IDashboardDownloadOperation? operation,
        IDashboardDeferral? deferral, Action<bool> setCancel, Action<bool> setHandled, Action<string> setResultFilePath) => throw new NotImplementedException();
    public string UriString => throw new NotImplementedException();
    public string? SuggestedFileName => throw new NotImplementedException();
    public string MimeType => throw new NotImplementedException();
    public IDashboardDownloadOperation? Operation => throw new NotImplementedException();
    public IDashboardDeferral? Deferral => throw new NotImplementedException();
    public bool Cancel { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool Handled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public string? ResultFilePath { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
