/*
 * Carries the list of linked dashboards that the menu is built from. From copies the sequence into
 * a new list behind a read-only wrapper, while the constructor keeps the list it is given. Empty
 * is one shared instance with no dashboards.
 */
using System.Collections.ObjectModel;

namespace AgentDashboard.LinkedDashboards;

public sealed class AgentDashboardLinkedDashboardSnapshot
{
    public AgentDashboardLinkedDashboardSnapshot(IReadOnlyList<AgentDashboardLinkedDashboardItem> dashboards)
    {
        Dashboards = dashboards;
    }

    public static AgentDashboardLinkedDashboardSnapshot Empty { get; } =
        new(Array.Empty<AgentDashboardLinkedDashboardItem>());

    public IReadOnlyList<AgentDashboardLinkedDashboardItem> Dashboards { get; }

    public bool IsEmpty => Dashboards.Count == 0;

    public static AgentDashboardLinkedDashboardSnapshot From(
        IEnumerable<AgentDashboardLinkedDashboardItem> dashboards)
    {
        return new AgentDashboardLinkedDashboardSnapshot(
            new ReadOnlyCollection<AgentDashboardLinkedDashboardItem>(dashboards.ToList()));
    }
}
