using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardRouteFactory : IDashboardRouteFactory
{
    public DashboardRouteFactory(Uri serviceUrl) => throw new NotImplementedException();
    public Uri Build(DashboardWindowKey key) => throw new NotImplementedException();
}
