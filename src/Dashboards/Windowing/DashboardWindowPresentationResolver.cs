/*
 * Chooses the monitor and start mode for a dashboard window from its kind, the user settings and
 * the monitors that are currently available.
 */
using AgentDashboard.Preferences;

namespace AgentDashboard.Dashboards.Windowing;

public static class DashboardWindowPresentationResolver
{
    public static DashboardWindowPresentationResolution Resolve(
        DashboardKind kind,
        Settings settings,
        IReadOnlyList<DashboardMonitorCandidate> monitors,
        string? dashboardPreferredMonitor = null)
    {
        // An explicit per-dashboard monitor wins; otherwise agent dashboards and all other kinds
        // read separate settings.
        var preferredMonitor = dashboardPreferredMonitor ??
            (kind == DashboardKind.Agent
                ? settings.AgentDashboard.PreferredMonitor
                : settings.DashboardWindows.PreferredMonitor);
        // Tries an ordinal DeviceId match, then the primary monitor, then the first one; an empty
        // list gives a null id.
        var targetMonitor = monitors.FirstOrDefault(monitor =>
                string.Equals(monitor.DeviceId, preferredMonitor, StringComparison.Ordinal))
            ?? monitors.FirstOrDefault(monitor => monitor.IsPrimary)
            ?? monitors.FirstOrDefault();
        // Only regular dashboards take a configured start mode; every other kind gets null.
        DashboardStartMode? startMode = kind == DashboardKind.Regular
            ? settings.DashboardWindows.StartMode
            : null;

        return new DashboardWindowPresentationResolution(targetMonitor?.DeviceId, startMode);
    }
}
