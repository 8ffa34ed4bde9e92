/*
 * Submits a parsed open request with its route and returns the resulting open outcome.
 */
namespace AgentDashboard.UserMode.OverviewBridge;

public interface IDashboardOpenCommandSink
{
    Task<DashboardOverviewOpenOutcome> SubmitAsync(
        DashboardOverviewOpenRequest request,
        Uri route,
        CancellationToken cancellationToken = default);
}
