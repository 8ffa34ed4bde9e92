/*
 * Tests how the lifecycle manager and the window manager react when the session changes and when
 * the app shuts down. A helper first drives an authentication observer to a ready overview. The
 * tests then open dashboards through the fake factory and check how those windows close. Losing
 * the session closes them with one user message, and signing out closes them with no message. A
 * shutdown request closes dashboards before the primary window, runs once for concurrent callers
 * and rejects later opens. xUnit builds a new instance for each test, so the fields start fresh
 * every time.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Lifecycle;

namespace AgentDashboard.Tests;

public class LifecycleTests
{
    /// <summary>
    /// The classifier's URI and the navigation URLs reported in these tests come from this one
    /// value, so the overview path always sits under the service the classifier was given.
    /// </summary>
    private const string Service = "https://connect.example";
    private readonly FakeWindowControllerFactory _factory = new();
    private readonly RecordingUserMessages _messages = new();
    private readonly AuthenticationManager _authentication =
        new(new AuthenticationRuntimeReadinessClassifier(new Uri(Service)));
    private readonly DashboardWindowManager _windowManager;
    private readonly ApplicationLifecycleManager _lifecycle;

    /// <summary>
    /// These two are built here, not in field initializers, because they take other instance
    /// fields, which C# initializers cannot reference. The lifecycle manager gets the same window
    /// manager and authentication manager that the tests drive.
    /// </summary>
    public LifecycleTests()
    {
        _windowManager = new DashboardWindowManager(_factory, new RecordingDiagnostics(), _messages);
        _lifecycle = new ApplicationLifecycleManager(_windowManager, _authentication, new RecordingDiagnostics(), _messages);
    }

    [Fact]
    public async Task LosingTheReadySessionClosesProtectedWindowsAndTellsTheUser()
    {
        var observer = ReadyOverview();
        await _windowManager.OpenDashboardAsync(new DashboardWindowKey(DashboardKind.Agent, 5));

        // A failed navigation of the overview URL, after the observer was ready, is the session
        // loss this test expects the lifecycle manager to act on.
        observer.ReportNavigationCompleted($"{Service}/agent-dashboards/app", isSuccess: false, isCancelled: false);

        var controller = Assert.Single(_factory.Created);
        Assert.True(controller.IsClosed);
        Assert.Equal(DashboardWindowCloseReason.SessionInvalidation, controller.LastCloseReason);
        // Assert.Single also fails if a second message was shown, so exactly one AGD-AUT-001
        // message is required.
        Assert.Equal("AGD-AUT-001", Assert.Single(_messages.Messages).Code);
        Assert.Empty(_windowManager.GetOpenWindowsSnapshot());
    }

    [Fact]
    public async Task SignOutClosesProtectedWindowsWithoutAMessage()
    {
        var observer = ReadyOverview();
        await _windowManager.OpenDashboardAsync(new DashboardWindowKey(DashboardKind.Regular, 9));

        observer.MarkSignedOut();

        Assert.True(Assert.Single(_factory.Created).IsClosed);
        Assert.Empty(_messages.Messages);
    }

    [Fact]
    public async Task ShutdownClosesDashboardsBeforeThePrimaryWindowOnce()
    {
        await _windowManager.OpenDashboardAsync(new DashboardWindowKey(DashboardKind.Agent, 5));
        var primaryCloses = 0;
        bool dashboardClosedFirst = false;
        // Records how many times the primary window is closed and whether the dashboard was
        // already closed at that moment, which is how the order of the shutdown is checked.
        Task ClosePrimary(CancellationToken _)
        {
            primaryCloses++;
            dashboardClosedFirst = _factory.Created[0].IsClosed;
            return Task.CompletedTask;
        }

        // The second request starts before the first is awaited; Assert.Same below requires both
        // callers to get the very same Task.
        var first = _lifecycle.RequestShutdownAsync(ClosePrimary);
        var second = _lifecycle.RequestShutdownAsync(ClosePrimary);
        await first;

        Assert.Same(first, second);
        Assert.Equal(1, primaryCloses);
        Assert.True(dashboardClosedFirst);
        Assert.Equal(DashboardWindowCloseReason.ApplicationShutdown, _factory.Created[0].LastCloseReason);
        Assert.True(_lifecycle.ShutdownToken.IsCancellationRequested);
        Assert.Equal(
            DashboardWindowOpenOutcome.Rejected,
            await _windowManager.OpenDashboardAsync(new DashboardWindowKey(DashboardKind.Agent, 6)));
    }

    /// <summary>
    /// Creates an observer, takes ownership, then reports a successful overview navigation. The
    /// observer is returned so a test can report later events on the same instance.
    /// </summary>
    private AuthenticationNavigationObserver ReadyOverview()
    {
        var observer = _authentication.CreateObserver();
        observer.AcquireOwnership();
        observer.ReportNavigationCompleted($"{Service}/agent-dashboards/app", isSuccess: true, isCancelled: false);
        return observer;
    }
}
