/*
 * Results of a dashboard window open attempt, from success to rejection or staleness.
 */
namespace AgentDashboard.Dashboards.Windowing;

public enum DashboardWindowOpenOutcome
{
    Opened = 0,
    Activated = 1,
    Rejected = 2,
    Failed = 3,
    StaleReference = 4,
    Unauthorized = 5
}
