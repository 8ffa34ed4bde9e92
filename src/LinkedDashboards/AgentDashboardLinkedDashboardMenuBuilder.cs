/*
 * Turns the linked-dashboard snapshot into the menu model: nothing for an empty snapshot, a direct
 * entry for a single dashboard, and a submenu under a root header for several.
 */
namespace AgentDashboard.LinkedDashboards;

public sealed class AgentDashboardLinkedDashboardMenuBuilder
{
    private const string RootHeaderText = "Linked dashboards";

    public AgentDashboardLinkedDashboardMenuModel Build(AgentDashboardLinkedDashboardSnapshot snapshot)
    {
        if (snapshot.IsEmpty)
        {
            return AgentDashboardLinkedDashboardMenuModel.Empty;
        }

        var items = snapshot.Dashboards
            .Select(dashboard => new AgentDashboardLinkedDashboardMenuItem(dashboard.DashboardId, dashboard.DisplayName))
            .ToList();
        return new AgentDashboardLinkedDashboardMenuModel(items.Count == 1 ? null : RootHeaderText, items);
    }
}
