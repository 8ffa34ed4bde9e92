/*
 * Holds a screen's device id with its primary flag, and the screen and optional start mode chosen.
 */
using AgentDashboard.Preferences;

namespace AgentDashboard.Dashboards.Windowing;

public sealed record DashboardMonitorCandidate(string DeviceId, bool IsPrimary);

public sealed record DashboardWindowPresentationResolution(
    string MonitorDeviceId,
    DashboardStartMode? StartMode);
