namespace AgentDashboard.Bootstrap.Restoration;

public enum StartupDashboardRestorationState
{
    NotStarted,
    InProgress,
    Completed,
}
