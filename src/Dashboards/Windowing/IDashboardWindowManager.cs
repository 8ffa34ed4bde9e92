/*
 * Contract for the component that shows, opens, closes and shuts down dashboard windows. Only
 * ShowDashboardAsync, parameterless CloseDashboardAsync and ShutdownAsync must be implemented. By
 * default linked dashboards are shown like any other, open requests report Rejected, and returning
 * to the overview does nothing. A keyed close also does nothing by default, and a close with only
 * a reason forwards to the plain close without the reason.
 */
using AgentDashboard.Dashboards.Navigation;

namespace AgentDashboard.Dashboards.Windowing;

public interface IDashboardWindowManager
{
    Task ShowDashboardAsync(DashboardNavigationRequest request, CancellationToken cancellationToken = default);
    Task ShowLinkedDashboardAsync(DashboardNavigationRequest request, CancellationToken cancellationToken = default) =>
        ShowDashboardAsync(request, cancellationToken);
    /// <summary>
    /// Both open overloads default to Rejected without doing anything.
    /// </summary>
    Task<DashboardWindowOpenOutcome> OpenDashboardAsync(
        DashboardWindowKey key,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DashboardWindowOpenOutcome.Rejected);
    Task<DashboardWindowOpenOutcome> OpenDashboardAsync(
        DashboardWindowKey key,
        DashboardWindowOpenIntent intent,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(DashboardWindowOpenOutcome.Rejected);
    Task ReturnToOverviewAsync(DashboardWindowKey key, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    Task CloseDashboardAsync(
        DashboardWindowKey key,
        DashboardWindowCloseReason reason = DashboardWindowCloseReason.ExplicitUserClose,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    /// <summary>
    /// The default forwards to the required overload and drops the reason.
    /// </summary>
    Task CloseDashboardAsync(DashboardWindowCloseReason reason, CancellationToken cancellationToken = default) =>
        CloseDashboardAsync(cancellationToken);
    Task CloseDashboardAsync(CancellationToken cancellationToken = default);
    Task ShutdownAsync(CancellationToken cancellationToken = default);
}
