using AgentDashboard.UserMode.SettingsBridge;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewBridgeSession : IDisposable
{
    public DashboardOverviewBridgeSession(IDashboardOverviewBridgeHandler handler, DashboardOverviewReadinessPolicy readinessPolicy) => throw new NotImplementedException();
    public bool IsReady => throw new NotImplementedException();
    public long Generation => throw new NotImplementedException();
    public bool IsCurrentGeneration(long generation) => throw new NotImplementedException();
    public void BeginNavigation(ulong navigationId) => throw new NotImplementedException();
    public bool CompleteNavigation(ulong navigationId, string? uriString, bool isSuccess, bool isCancelled) => throw new NotImplementedException();
    public void Invalidate() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
    public string CreateReadyMessage() => throw new NotImplementedException();
    public string CreateSettingsReadyMessage() => throw new NotImplementedException();
    public bool TryPrepareOpen(string? source, string? documentUri, string? messageJson, bool userModeActive, IDashboardRouteFactory routeFactory,
        out DashboardOverviewOpenRequest? request, out Uri? routeUri, out string? immediateResponse) => throw new NotImplementedException();
    public string Complete(DashboardOverviewOpenRequest request, DashboardOverviewOpenOutcome outcome, long generation) => throw new NotImplementedException();
    public bool TryPrepareSettingsOpen(string? source, string? documentUri, string? messageJson, bool userModeActive,
        out DesktopSettingsOpenRequest? request, out string? immediateResponse) => throw new NotImplementedException();
    public string CompleteSettings(DesktopSettingsOpenRequest request, DesktopSettingsOpenOutcome outcome, long generation) => throw new NotImplementedException();
}
