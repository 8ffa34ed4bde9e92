using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class WindowManagerDashboardOpenCommandSink : IDashboardOpenCommandSink
{
    public WindowManagerDashboardOpenCommandSink(IDashboardWindowManager windowManager) => throw new NotImplementedException();
    public Task<DashboardOverviewOpenOutcome> SubmitAsync(DashboardOverviewOpenRequest request, Uri route, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
