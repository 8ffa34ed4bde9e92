/*
 * Tests of the startup restoration: the dashboards saved in settings reopen through the window
 * manager only once the overview, full user mode and authentication are all ready, and only once.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Bootstrap.Restoration;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Lifecycle;
using AgentDashboard.UserMode.Coordination;

namespace AgentDashboard.Tests;

public sealed class StartupDashboardRestorationCoordinatorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp file name, and Dispose deletes it afterwards.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.json");

    public void Dispose() => File.Delete(_settingsPath);

    [Fact]
    public async Task ReopensTheSavedDashboardsOnceAfterTheOverviewUserModeAndAuthenticationAreReady()
    {
        var settings = new SettingsManager(_settingsPath);
        var agent = new DashboardWindowKey(DashboardKind.Agent, 3);
        settings.EnsureStartupDashboard(agent);
        settings.UpdateStartupDashboardMonitor(agent, "DISPLAY2");
        settings.EnsureStartupDashboard(new DashboardWindowKey(DashboardKind.Regular, 7));
        var authentication = new AuthenticationManager(new AuthenticationRuntimeReadinessClassifier(new Uri("https://svc.test")));
        var factory = new FakeWindowControllerFactory();
        var diagnostics = new RecordingDiagnostics();
        var manager = new DashboardWindowManager(factory, diagnostics, new RecordingUserMessages(), new FakeOverviewActivation(), settings);
        using var coordinator = new StartupDashboardRestorationCoordinator(
            authentication, new FullUserMode(), new RunningLifecycle(), settings, manager, diagnostics);

        coordinator.NotifyOverviewAvailable();
        await coordinator.NotifyOverviewReadyAsync();
        // The overview is ready but authentication is not, so nothing opens and the state stays
        // Pending.
        Assert.Empty(factory.Created);
        Assert.Equal(StartupDashboardRestorationState.Pending, coordinator.State);

        using AuthenticationNavigationObserver observer = authentication.CreateObserver();
        observer.AcquireOwnership();
        observer.ReportNavigationCompleted("https://svc.test/agent-dashboards/app", isSuccess: true, isCancelled: false);
        // Restoration finishes asynchronously after authentication becomes ready, so the test
        // polls for up to 5 seconds for Completed.
        Assert.True(SpinWait.SpinUntil(() => coordinator.State == StartupDashboardRestorationState.Completed, 5000));
        // Windows are created in saved order; the agent gets the monitor saved for it, and the
        // regular entry, with none saved, gets null.
        Assert.Equal(
            [(DashboardKind.Agent, 3, "DISPLAY2"), (DashboardKind.Regular, 7, null)],
            factory.Created.Select(window => (window.Kind, window.CurrentRequest!.Value.DashboardId, window.PreferredMonitor)));

        // Cycling the overview off and on again after completion must not reopen anything; the
        // count stays at two.
        coordinator.NotifyOverviewUnavailable();
        coordinator.NotifyOverviewAvailable();
        await coordinator.NotifyOverviewReadyAsync();
        Assert.Equal(2, factory.Created.Count);
    }

    /// <summary>
    /// Reports full user mode as always active, so that condition never holds restoration back.
    /// </summary>
    private sealed class FullUserMode : IUserModeCoordinator
    {
        public bool IsFullUserModeActive => true;
    }

    /// <summary>
    /// A lifecycle that never shuts down and ignores shutdown requests, so shutdown never blocks
    /// restoration.
    /// </summary>
    private sealed class RunningLifecycle : IApplicationLifecycle
    {
        public bool IsShutdownRequested => false;
        public CancellationToken ShutdownToken => CancellationToken.None;

        public Task RequestShutdownAsync(Func<CancellationToken, Task> closePrimaryWindowAsync, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }
}
