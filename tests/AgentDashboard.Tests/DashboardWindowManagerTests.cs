/*
 * Tests of the dashboard window manager over fake window controllers and a settings file of its
 * own: opening, activating and joining opens, replacing the regular window's content, closing,
 * returning to the overview, shutdown, failures, and the startup list kept in settings.
 */
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.Tests;

public sealed class DashboardWindowManagerTests : IDisposable
{
    /// <summary>
    /// One agent key and two regular keys; the regular pair checks replacement inside the single
    /// regular window.
    /// </summary>
    private static readonly DashboardWindowKey Agent3 = new(DashboardKind.Agent, 3);
    private static readonly DashboardWindowKey Regular5 = new(DashboardKind.Regular, 5);
    private static readonly DashboardWindowKey Regular6 = new(DashboardKind.Regular, 6);

    /// <summary>
    /// Each test instance uses its own temporary settings file, deleted in Dispose.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.json");
    private readonly FakeWindowControllerFactory _factory = new();
    private readonly RecordingDiagnostics _diagnostics = new();
    private readonly RecordingUserMessages _messages = new();
    private readonly FakeOverviewActivation _overview = new();
    private readonly SettingsManager _settings;
    private readonly DashboardWindowManager _manager;

    public DashboardWindowManagerTests()
    {
        _settings = new SettingsManager(_settingsPath);
        _manager = new DashboardWindowManager(_factory, _diagnostics, _messages, _overview, _settings);
    }

    public void Dispose() => File.Delete(_settingsPath);

    [Fact]
    public async Task OpenShowsTheDashboardAndRecordsItForStartupWithItsDisplay()
    {
        // A new key creates one window of its kind, shows its request, activates it once and
        // records it for startup on that window's display.
        Assert.Equal(DashboardWindowOpenOutcome.Opened, await _manager.OpenDashboardAsync(Agent3));

        FakeWindowController window = Assert.Single(_factory.Created);
        Assert.Equal(DashboardKind.Agent, window.Kind);
        Assert.Equal([new DashboardNavigationRequest(DashboardKind.Agent, 3)], window.Shown);
        Assert.Equal(1, window.Activations);
        Assert.Equal([Agent3], _manager.GetOpenWindowsSnapshot());
        Assert.Equal([(DashboardKind.Agent, 3, "DISPLAY1")], Startup());

        // Moving the window updates the startup entry's preferred monitor.
        window.MoveToMonitor("DISPLAY2");
        Assert.Equal([(DashboardKind.Agent, 3, "DISPLAY2")], Startup());
    }

    [Fact]
    public async Task OpeningAnOpenKeyActivatesItsWindow()
    {
        await _manager.OpenDashboardAsync(Agent3);

        // A second open of the same key reuses the window: outcome Activated, a second activation
        // and no new controller.
        Assert.Equal(DashboardWindowOpenOutcome.Activated, await _manager.OpenDashboardAsync(Agent3));
        Assert.Equal(2, Assert.Single(_factory.Created).Activations);
    }

    [Fact]
    public async Task OpensOfAPendingKeyShareOneWindowAndACloseRejectsThem()
    {
        var gate = new TaskCompletionSource();
        // Every controller's show waits on the gate, so the first open stays pending and the
        // second open of the key joins it.
        _factory.OnCreate = controller => controller.ShowGate = gate;

        Task<DashboardWindowOpenOutcome> first = _manager.OpenDashboardAsync(Agent3);
        Task<DashboardWindowOpenOutcome> joined = _manager.OpenDashboardAsync(Agent3);
        Assert.False(first.IsCompleted);
        gate.SetResult();
        // Both callers get Opened from the one window.
        Assert.Equal([DashboardWindowOpenOutcome.Opened, DashboardWindowOpenOutcome.Opened], await Task.WhenAll(first, joined));
        Assert.Single(_factory.Created);

        // This gate is never released, so the open stays pending until the close below rejects it.
        _factory.OnCreate = controller => controller.ShowGate = new TaskCompletionSource();
        Task<DashboardWindowOpenOutcome> pending = _manager.OpenDashboardAsync(Regular5);
        await _manager.CloseDashboardAsync(Regular5);
        Assert.Equal(DashboardWindowOpenOutcome.Rejected, await pending);
        // The rolled-back controller is closed with ReservationRollback and disposed, leaving only
        // Agent3 open.
        FakeWindowController rolledBack = _factory.Created[1];
        Assert.Equal(DashboardWindowCloseReason.ReservationRollback, rolledBack.LastCloseReason);
        Assert.True(rolledBack.IsDisposed);
        Assert.Equal([Agent3], _manager.GetOpenWindowsSnapshot());

        var agent4 = new DashboardWindowKey(DashboardKind.Agent, 4);
        using var leaving = new CancellationTokenSource();
        Task<DashboardWindowOpenOutcome> creating = _manager.OpenDashboardAsync(agent4);
        // A joined caller that cancels its own token leaves with Rejected while the creating open
        // goes on; a later open of the key joins the same window, as the controller count stays at
        // three.
        Task<DashboardWindowOpenOutcome> left = _manager.OpenDashboardAsync(agent4, leaving.Token);
        leaving.Cancel();
        Assert.Equal(DashboardWindowOpenOutcome.Rejected, await left);
        Task<DashboardWindowOpenOutcome> rejoined = _manager.OpenDashboardAsync(agent4);
        Assert.Equal(3, _factory.Created.Count);
        // Closing the still pending key rejects both remaining opens.
        await _manager.CloseDashboardAsync(agent4);
        Assert.Equal([DashboardWindowOpenOutcome.Rejected, DashboardWindowOpenOutcome.Rejected], await Task.WhenAll(creating, rejoined));
    }

    [Fact]
    public async Task AnotherRegularKeyReplacesTheContentOfTheOpenRegularWindow()
    {
        await _manager.OpenDashboardAsync(Regular5);

        // Opening Regular6 while Regular5 is open replaces the content of the same window, so open
        // windows and the startup list hold only Regular6.
        Assert.Equal(DashboardWindowOpenOutcome.Opened, await _manager.OpenDashboardAsync(Regular6));

        FakeWindowController window = Assert.Single(_factory.Created);
        Assert.Equal([new DashboardNavigationRequest(6)], window.Replaced);
        Assert.Equal([Regular6], _manager.GetOpenWindowsSnapshot());
        Assert.Equal([(DashboardKind.Regular, 6, "DISPLAY1")], Startup());
        // The overview is hidden once for each of the two opens.
        Assert.Equal(2, _overview.Hides);
    }

    [Fact]
    public async Task ClosedWindowsLeaveTheStartupListAndARegularOneBringsBackTheOverview()
    {
        await _manager.OpenDashboardAsync(Regular5);
        await _manager.OpenDashboardAsync(Agent3);
        FakeWindowController regular = _factory.Created[0];
        FakeWindowController agent = _factory.Created[1];

        // A user close of the regular window activates the overview; closing the agent window
        // through the manager does not.
        regular.CloseByUser();
        Assert.Equal(1, _overview.Activations);
        await _manager.CloseDashboardAsync(Agent3);

        Assert.True(agent.IsClosed);
        Assert.True(agent.IsDisposed);
        Assert.Equal(1, _overview.Activations);
        Assert.Empty(_manager.GetOpenWindowsSnapshot());
        Assert.Empty(Startup());
    }

    [Fact]
    public async Task ReturnToOverviewClosesTheWindowAndActivatesTheOverviewOnce()
    {
        await _manager.OpenDashboardAsync(Agent3);
        FakeWindowController agent = Assert.Single(_factory.Created);

        // The agent window's return action closes it with AgentReturnToOverview and activates the
        // overview once.
        await agent.ReturnAction!();

        Assert.Equal(DashboardWindowCloseReason.AgentReturnToOverview, agent.LastCloseReason);
        Assert.Equal(1, _overview.Activations);
        Assert.Empty(_manager.GetOpenWindowsSnapshot());
        Assert.Empty(Startup());
    }

    [Fact]
    public async Task ShutdownClosesWindowsKeepsThemForStartupAndRejectsLaterOpens()
    {
        await _manager.OpenDashboardAsync(Agent3);

        await _manager.ShutdownAsync();

        // Shutdown closes windows with ApplicationShutdown but, unlike other closes, keeps their
        // startup entries.
        Assert.Equal(DashboardWindowCloseReason.ApplicationShutdown, Assert.Single(_factory.Created).LastCloseReason);
        Assert.Equal([(DashboardKind.Agent, 3, "DISPLAY1")], Startup());
        // After shutdown, an open is rejected and a show throws OperationCanceledException,
        // without creating a controller or activating the overview.
        Assert.Equal(DashboardWindowOpenOutcome.Rejected, await _manager.OpenDashboardAsync(Regular5));
        await Assert.ThrowsAsync<OperationCanceledException>(() => _manager.ShowDashboardAsync(new DashboardNavigationRequest(5)));
        Assert.Single(_factory.Created);
        Assert.Equal(0, _overview.Activations);
    }

    [Fact]
    public async Task AFailedOpenRollsBackTheWindowAndTellsTheUser()
    {
        // Every created controller fails to initialize.
        _factory.OnCreate = controller => controller.InitializeFailure = new InvalidOperationException("no WebView");

        // The open returns Failed; the window is rolled back and disposed, one diagnostic and one
        // user message are recorded, and nothing stays open or in startup.
        Assert.Equal(DashboardWindowOpenOutcome.Failed, await _manager.OpenDashboardAsync(Agent3));

        FakeWindowController window = Assert.Single(_factory.Created);
        Assert.Equal(DashboardWindowCloseReason.ReservationRollback, window.LastCloseReason);
        Assert.True(window.IsDisposed);
        Assert.Single(_diagnostics.Reports);
        Assert.Single(_messages.Messages);
        Assert.Empty(_manager.GetOpenWindowsSnapshot());
        Assert.Empty(Startup());
    }

    [Fact]
    public async Task AnAgentWindowsLinkedDashboardOpensARegularDashboard()
    {
        await _manager.OpenDashboardAsync(Agent3);

        // The agent window's linked-dashboard action for id 7 opens a regular window for dashboard
        // 7 alongside the agent window.
        await _factory.Created[0].LinkedDashboardAction!(7);

        FakeWindowController regular = _factory.Created[1];
        Assert.Equal([new DashboardNavigationRequest(7)], regular.Shown);
        Assert.Equal([Agent3, new DashboardWindowKey(DashboardKind.Regular, 7)], _manager.GetOpenWindowsSnapshot());
    }

    /// <summary>
    /// Reads the startup list from settings as kind, id and monitor tuples, or an empty array when
    /// settings have none.
    /// </summary>
    private (DashboardKind, int, string?)[] Startup() =>
        _settings.GetSettings().Startup?.LastOpenDashboards?
            .Select(entry => (entry.Kind, entry.Id, entry.PreferredMonitor))
            .ToArray() ?? [];
}
