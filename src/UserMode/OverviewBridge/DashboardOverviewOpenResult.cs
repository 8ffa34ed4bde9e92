namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewOpenResult
{
    public static DashboardOverviewOpenResult For(DashboardOverviewOpenRequest request, DashboardOverviewOpenOutcome outcome) => throw new NotImplementedException();
    public string ToJson() => throw new NotImplementedException();
}
