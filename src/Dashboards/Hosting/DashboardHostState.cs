/*
 * Lifecycle of a dashboard host, from creation through ready, failed or disposed.
 */
namespace AgentDashboard.Dashboards.Hosting;

public enum DashboardHostState
{
    Created,
    Initializing,
    Loading,
    Ready,
    Failed,
    Disposed
}
