namespace AgentDashboard.LinkedDashboards;

public sealed class AgentDashboardDesktopBridgeReadyMessageFactory
{
    public string CreateJson() => throw new NotImplementedException();
}
