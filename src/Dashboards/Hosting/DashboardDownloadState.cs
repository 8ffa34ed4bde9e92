/*
 * Status of a dashboard download: running, interrupted, or finished.
 */
namespace AgentDashboard.Dashboards.Hosting;

public enum DashboardDownloadState
{
    InProgress,
    Interrupted,
    Completed
}
