/*
 * Contract for one dashboard window. It covers showing, initializing, navigating, waiting for
 * readiness, activating and closing, and it raises Closed. Several members have default bodies, so
 * implementers can omit them: monitor change subscriptions are dropped and the monitor id is null.
 * Replacing a dashboard just shows it, and closing with a reason ignores the reason. The last
 * close reason reads as an explicit user close, and the return and linked-dashboard hooks do
 * nothing.
 */
using AgentDashboard.Dashboards.Navigation;

namespace AgentDashboard.Dashboards.Windowing;

public interface IDashboardWindowController : IDisposable
{
    event EventHandler? Closed;

    DashboardNavigationRequest? CurrentRequest { get; }

    Task ShowAsync(CancellationToken cancellationToken = default);
    Task InitializeAsync(string? correlationId = null, CancellationToken cancellationToken = default);
    Task ShowDashboardAsync(
        DashboardNavigationRequest request,
        string? correlationId = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The default add and remove discard handlers, so subscribers never hear from implementers
    /// that keep this default.
    /// </summary>
    event EventHandler<string>? MonitorChanged { add { } remove { } }

    string? CurrentMonitorId => null;

    Task ReplaceDashboardAsync(
        DashboardNavigationRequest request,
        string? correlationId = null,
        CancellationToken cancellationToken = default) =>
        ShowDashboardAsync(request, correlationId, cancellationToken);

    Task WaitUntilReadyAsync(CancellationToken cancellationToken = default);
    void Activate();
    void Close();
    /// <summary>
    /// The default drops the reason, which is why LastCloseReason defaults to ExplicitUserClose.
    /// </summary>
    void Close(DashboardWindowCloseReason reason) => Close();
    DashboardWindowCloseReason LastCloseReason => DashboardWindowCloseReason.ExplicitUserClose;
    void ConfigureAgentReturn(Func<Task> returnAction)
    {
    }

    void ConfigureLinkedDashboard(Func<int, Task> openLinkedDashboard)
    {
    }
}
