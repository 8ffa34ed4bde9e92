/*
 * Progress of startup dashboard restoration: pending, in progress, or completed.
 */
namespace AgentDashboard.Bootstrap.Restoration;

public enum StartupDashboardRestorationState
{
    Pending,
    InProgress,
    Completed,
}
