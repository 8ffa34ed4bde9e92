/*
 * Carries out an overview open request by opening or activating the dashboard window through the
 * window manager, mapping its outcome to the bridge's; any outcome without a bridge word is Rejected.
 */
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class WindowManagerDashboardOpenCommandSink : IDashboardOpenCommandSink
{
    private readonly IDashboardWindowManager _windowManager;

    public WindowManagerDashboardOpenCommandSink(IDashboardWindowManager windowManager)
    {
        _windowManager = windowManager;
    }

    public async Task<DashboardOverviewOpenOutcome> SubmitAsync(DashboardOverviewOpenRequest request, Uri route, CancellationToken cancellationToken = default)
    {
        return await _windowManager.OpenDashboardAsync(request.WindowKey, cancellationToken) switch
        {
            DashboardWindowOpenOutcome.Opened => DashboardOverviewOpenOutcome.Opened,
            DashboardWindowOpenOutcome.Activated => DashboardOverviewOpenOutcome.Activated,
            DashboardWindowOpenOutcome.Failed => DashboardOverviewOpenOutcome.Failed,
            _ => DashboardOverviewOpenOutcome.Rejected
        };
    }
}
