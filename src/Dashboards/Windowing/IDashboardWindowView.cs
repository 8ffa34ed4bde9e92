/*
 * Abstraction over a dashboard window that hosts a WebView2 control. Its monitor id, location
 * events and return and linked-dashboard hooks default to doing nothing.
 */
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Dashboards.Windowing;

public interface IDashboardWindowView
{
    event EventHandler? Closed;
    /// <summary>
    /// The default ignores subscriptions, so location changes are only raised by views that
    /// override it.
    /// </summary>
    event EventHandler LocationChanged { add { } remove { } }
    WebView2 WebView { get; }
    string? CurrentMonitorId => null;
    void ConfigureAgentReturn(Func<Task> returnAction)
    {
    }
    void ConfigureLinkedDashboard(Func<int, Task> openLinkedDashboard)
    {
    }
    Task WaitUntilLoadedAsync(CancellationToken cancellationToken = default);
    void Show();
    void Activate();
    void Close();
}
