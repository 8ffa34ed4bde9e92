/*
 * Returns a read-only list of open window keys and signals changes through OpenWindowsChanged.
 */
namespace AgentDashboard.Dashboards.Windowing;

public interface IDashboardWindowSnapshotSource
{
    event EventHandler? OpenWindowsChanged;
    IReadOnlyList<DashboardWindowKey> GetOpenWindowsSnapshot();
}
