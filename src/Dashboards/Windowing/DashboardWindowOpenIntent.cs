/*
 * Whether a window opens by explicit user action or by restoration.
 */
namespace AgentDashboard.Dashboards.Windowing;

public enum DashboardWindowOpenIntent
{
    ExplicitUser = 0,
    Restoration = 1
}
