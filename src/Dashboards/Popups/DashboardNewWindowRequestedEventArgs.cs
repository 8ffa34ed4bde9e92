/*
 * Event data for a popup request: the requested URI, flags set by handlers, and a deferral that
 * handlers complete when they finish.
 */
namespace AgentDashboard.Dashboards.Popups;

public sealed class DashboardNewWindowRequestedEventArgs : EventArgs
{
    private readonly IDashboardDeferral _deferral;
    public DashboardNewWindowRequestedEventArgs(
        string? uriString = null,
        IDashboardDeferral? deferral = null)
    {
        UriString = uriString;
        // A missing deferral becomes the no-op instance, so CompleteDeferral can be called without
        // a null check.
        _deferral = deferral ?? NullDashboardDeferral.Instance;
    }

    public string? UriString { get; }
    public bool Handled { get; set; }
    public bool UseExistingWebView { get; set; }

    public void CompleteDeferral()
    {
        _deferral.Complete();
    }
}
