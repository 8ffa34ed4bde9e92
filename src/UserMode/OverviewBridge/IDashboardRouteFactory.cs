/*
 * Builds the dashboard URL for a given window key.
 */
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public interface IDashboardRouteFactory
{
    Uri Build(DashboardWindowKey key);
}
