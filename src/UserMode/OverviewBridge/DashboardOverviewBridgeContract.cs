/*
 * Constants for the dashboard overview bridge: version, 1024-byte message cap, message type names
 * and route paths.
 */
namespace AgentDashboard.UserMode.OverviewBridge;

public static class DashboardOverviewBridgeContract
{
    public const int Version = 1;
    public const int MaximumMessageBytes = 1024;
    public const string DesktopReadyType = "dashboardOverviewDesktopBridgeReady";
    public const string OpenDashboardType = "dashboardOverviewOpenDashboard";
    public const string OpenResultType = "dashboardOverviewOpenDashboardResult";
    public const string OpenWindowsSnapshotType = "dashboardOverviewOpenWindowsSnapshot";
    public const string OverviewRoute = "/agent-dashboards/app";
    /// <summary>
    /// Starts with OverviewRoute, so a plain prefix check for OverviewRoute also matches these
    /// routes.
    /// </summary>
    public const string AgentDashboardRoutePrefix = "/agent-dashboards/app/id/";
    public const string RegularDashboardRoutePrefix = "/dashboards/";
}
