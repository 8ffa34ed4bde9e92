namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewReadinessPolicy
{
    public DashboardOverviewReadinessPolicy(Uri serviceUrl, Func<string?> currentTenant) => throw new NotImplementedException();
    public bool IsTrustedOverviewRoute(string? uriString) => throw new NotImplementedException();
}
