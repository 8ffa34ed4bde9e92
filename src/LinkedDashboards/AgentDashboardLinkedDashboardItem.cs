namespace AgentDashboard.LinkedDashboards;

public sealed record AgentDashboardLinkedDashboardItem(int DashboardId, string DisplayName);
