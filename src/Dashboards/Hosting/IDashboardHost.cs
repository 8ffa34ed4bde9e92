/*
 * Disposable host that is initialized and then asked to show dashboards from navigation requests,
 * with an awaitable readiness point and a failure event. Initialization and display both accept an
 * optional correlation ID and a cancellation token.
 */
using AgentDashboard.Dashboards.Navigation;

namespace AgentDashboard.Dashboards.Hosting;

public interface IDashboardHost : IDisposable
{
    DashboardHostState State { get; }
    DashboardNavigationRequest? CurrentRequest { get; }

    Task InitializeAsync(string? correlationId = null, CancellationToken cancellationToken = default);

    Task ShowDashboardAsync(
        DashboardNavigationRequest request,
        string? correlationId = null,
        CancellationToken cancellationToken = default);

    Task WaitUntilReadyAsync(CancellationToken cancellationToken = default);

    event EventHandler<DashboardHostFailureEventArgs>? FailureOccurred;
}
