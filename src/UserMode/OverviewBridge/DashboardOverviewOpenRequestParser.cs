namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewOpenRequestParser
{
    public bool TryParse(string message, out DashboardOverviewOpenRequest? request) => throw new NotImplementedException();
}
