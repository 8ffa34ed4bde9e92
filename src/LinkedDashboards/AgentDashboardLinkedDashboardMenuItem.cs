namespace AgentDashboard.LinkedDashboards;

public sealed record AgentDashboardLinkedDashboardMenuItem(int DashboardId, string HeaderText);
