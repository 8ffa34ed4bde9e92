namespace AgentDashboard.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Builds()
    {
        var factory = new FakeWindowControllerFactory();
        var manager = new AgentDashboard.Dashboards.Windowing.DashboardWindowManager(factory, new RecordingDiagnostics(), new RecordingUserMessages(), new FakeOverviewActivation());
        var outcome = await manager.OpenDashboardAsync(new AgentDashboard.Dashboards.Windowing.DashboardWindowKey(AgentDashboard.Dashboards.Windowing.DashboardKind.Agent, 3));
        Assert.Equal(AgentDashboard.Dashboards.Windowing.DashboardWindowOpenOutcome.Opened, outcome);
    }
}
