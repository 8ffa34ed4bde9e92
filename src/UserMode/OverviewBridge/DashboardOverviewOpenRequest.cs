using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewOpenRequest
{
    public Guid RequestId { get; init; }
    public DashboardWindowKey WindowKey { get; init; }
}
