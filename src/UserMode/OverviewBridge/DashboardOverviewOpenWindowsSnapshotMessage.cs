using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public static class DashboardOverviewOpenWindowsSnapshotMessage
{
    public static string Create(IReadOnlyList<DashboardWindowKey> openWindows) => throw new NotImplementedException();
}
