/*
 * Results of an overview open request: opened, activated, rejected or failed.
 */
namespace AgentDashboard.UserMode.OverviewBridge;

public enum DashboardOverviewOpenOutcome
{
    Opened,
    Activated,
    Rejected,
    Failed
}
