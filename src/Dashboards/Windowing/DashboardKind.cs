/*
 * Separates agent dashboards (0) from regular dashboards (1) with fixed values.
 */
namespace AgentDashboard.Dashboards.Windowing;

public enum DashboardKind
{
    Agent = 0,
    Regular = 1
}
