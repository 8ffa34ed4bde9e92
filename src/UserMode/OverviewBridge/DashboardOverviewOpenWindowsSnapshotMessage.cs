/*
 * Tells the overview page which dashboard windows are open, as kind and id pairs.
 */
using System.Text.Json;
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public static class DashboardOverviewOpenWindowsSnapshotMessage
{
    public static string Create(IReadOnlyList<DashboardWindowKey> openWindows)
    {
        // Each key becomes one entry, in list order. Any kind other than Agent is written as
        // "regular". An empty list still serializes a snapshot, with an empty windows array.
        return JsonSerializer.Serialize(new
        {
            type = DashboardOverviewBridgeContract.OpenWindowsSnapshotType,
            version = DashboardOverviewBridgeContract.Version,
            windows = openWindows.Select(key => new
            {
                dashboardKind = key.Kind == DashboardKind.Agent ? "agent" : "regular",
                dashboardId = key.DashboardId
            })
        });
    }
}
