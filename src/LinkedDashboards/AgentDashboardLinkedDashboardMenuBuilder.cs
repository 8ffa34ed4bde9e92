namespace AgentDashboard.LinkedDashboards;

public sealed class AgentDashboardLinkedDashboardMenuBuilder
{
    public AgentDashboardLinkedDashboardMenuModel Build(AgentDashboardLinkedDashboardSnapshot snapshot) => throw new NotImplementedException();
}
