/*
 * A download the WebView is about to start, as the adapter hands it to the host. Setting Cancel,
 * Handled or ResultFilePath also writes the value through to the WebView's own event args.
 */
using AgentDashboard.Dashboards.Popups;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardDownloadStartingEventArgs : EventArgs
{
    /// <summary>
    /// Write-through callbacks into the WebView's own args; each setter stores its value locally
    /// and then calls the matching callback.
    /// </summary>
    private readonly Action<bool> _setCancel;
    private readonly Action<bool> _setHandled;
    private readonly Action<string> _setResultFilePath;
    /// <summary>
    /// Start at false or null; the getters return only values set through this object.
    /// </summary>
    private bool _cancel;
    private bool _handled;
    private string? _resultFilePath;

    /// <summary>
    /// The callbacks are not invoked here, so the WebView's args keep their own values until a
    /// setter runs.
    /// </summary>
    public DashboardDownloadStartingEventArgs(string uriString, string? suggestedFileName, string mimeType, IDashboardDownloadOperation? operation,
        IDashboardDeferral? deferral, Action<bool> setCancel, Action<bool> setHandled, Action<string> setResultFilePath)
    {
        UriString = uriString;
        SuggestedFileName = suggestedFileName;
        MimeType = mimeType;
        Operation = operation;
        Deferral = deferral;
        _setCancel = setCancel;
        _setHandled = setHandled;
        _setResultFilePath = setResultFilePath;
    }

    public string UriString { get; }
    public string? SuggestedFileName { get; }
    public string MimeType { get; }
    public IDashboardDownloadOperation? Operation { get; }
    public IDashboardDeferral? Deferral { get; }

    public bool Cancel
    {
        get => _cancel;
        set
        {
            _cancel = value;
            _setCancel(value);
        }
    }

    public bool Handled
    {
        get => _handled;
        set
        {
            _handled = value;
            _setHandled(value);
        }
    }

    public string? ResultFilePath
    {
        get => _resultFilePath;
        set
        {
            _resultFilePath = value;
            // Setting null stores null and passes null to the callback.
            _setResultFilePath(value!);
        }
    }
}
