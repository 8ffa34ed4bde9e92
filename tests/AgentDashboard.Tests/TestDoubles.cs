/*
 * Test doubles of the project's interfaces, shared by the test classes: recording diagnostics and
 * user messages, a window controller and its factory, and the overview activation service.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Diagnostics;
using AgentDashboard.UserMode.Coordination;

namespace AgentDashboard.Tests;

/// <summary>
/// Keeps only the event names of traces; the id, correlation id and exception passed to Trace are
/// dropped.
/// </summary>
internal sealed class RecordingDiagnostics : IDashboardLifecycleDiagnostics
{
    public List<string> Traces { get; } = new();
    public List<AppDiagnosticEvent> Reports { get; } = new();

    /// <summary>
    /// A fixed id keeps correlation ids predictable in tests.
    /// </summary>
    public string CreateCorrelationId() => "CORRELATION";

    public void Trace(string eventName, int? dashboardId = null, string? correlationId = null, Exception? exception = null)
    {
        // Adds under a lock on the list itself, so Trace calls from different threads don't write
        // the list at the same time.
        lock (Traces)
        {
            Traces.Add(eventName);
        }
    }

    public void Report(AppDiagnosticEvent diagnosticEvent) => Reports.Add(diagnosticEvent);
}

/// <summary>
/// Collects every message shown so tests can assert on their codes and count.
/// </summary>
internal sealed class RecordingUserMessages : IApplicationUserMessageService
{
    public List<AppUserMessage> Messages { get; } = new();

    public void Show(AppUserMessage message) => Messages.Add(message);
}

/// <summary>
/// Counts activations and hides; Attach ignores the window it is given.
/// </summary>
internal sealed class FakeOverviewActivation : IOverviewActivationService
{
    public int Activations { get; private set; }
    public int Hides { get; private set; }

    public void Attach(IActivatable window)
    {
    }

    public Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        Activations++;
        return Task.CompletedTask;
    }

    public Task HideAsync()
    {
        Hides++;
        return Task.CompletedTask;
    }
}

internal sealed class FakeWindowController : IDashboardWindowController
{
    public FakeWindowController(DashboardKind kind, string? preferredMonitor)
    {
        Kind = kind;
        PreferredMonitor = preferredMonitor;
    }

    public DashboardKind Kind { get; }
    public string? PreferredMonitor { get; }
    public List<DashboardNavigationRequest> Shown { get; } = new();
    public List<DashboardNavigationRequest> Replaced { get; } = new();
    public int Activations { get; private set; }
    public bool IsClosed { get; private set; }
    public bool IsDisposed { get; private set; }
    public Func<Task>? ReturnAction { get; private set; }
    public Func<int, Task>? LinkedDashboardAction { get; private set; }
    /// <summary>
    /// When set, ShowAsync waits for it, so a test can hold an open in flight.
    /// </summary>
    public TaskCompletionSource? ShowGate { get; set; }
    public Exception? InitializeFailure { get; set; }

    public event EventHandler? Closed;
    public event EventHandler<string>? MonitorChanged;

    /// <summary>
    /// The last request passed to ShowDashboardAsync or ReplaceDashboardAsync, or null before any
    /// was shown.
    /// </summary>
    public DashboardNavigationRequest? CurrentRequest => Shown.Count == 0 ? null : Shown[^1];
    public string? CurrentMonitorId { get; set; } = "DISPLAY1";
    /// <summary>
    /// Starts as ExplicitUserClose, so a window that was never closed also reads this way; check
    /// IsClosed alongside it.
    /// </summary>
    public DashboardWindowCloseReason LastCloseReason { get; private set; } = DashboardWindowCloseReason.ExplicitUserClose;

    /// <summary>
    /// Returns at once unless ShowGate is set. While waiting, a cancelled token ends the wait with
    /// an OperationCanceledException from WaitAsync.
    /// </summary>
    public async Task ShowAsync(CancellationToken cancellationToken = default)
    {
        if (ShowGate is not null)
        {
            await ShowGate.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns a faulted task rather than throwing synchronously, so the failure only surfaces when
    /// the caller awaits.
    /// </summary>
    public Task InitializeAsync(string? correlationId = null, CancellationToken cancellationToken = default) =>
        InitializeFailure is null ? Task.CompletedTask : Task.FromException(InitializeFailure);

    public Task ShowDashboardAsync(DashboardNavigationRequest request, string? correlationId = null, CancellationToken cancellationToken = default)
    {
        Shown.Add(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Also appends to Shown so CurrentRequest follows replacements; Replaced holds only the
    /// replacements.
    /// </summary>
    public Task ReplaceDashboardAsync(DashboardNavigationRequest request, string? correlationId = null, CancellationToken cancellationToken = default)
    {
        Replaced.Add(request);
        Shown.Add(request);
        return Task.CompletedTask;
    }

    public Task WaitUntilReadyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Activate() => Activations++;

    public void Close() => Close(DashboardWindowCloseReason.ExplicitUserClose);

    /// <summary>
    /// A second close is ignored, so the first reason is kept and Closed is raised only once.
    /// </summary>
    public void Close(DashboardWindowCloseReason reason)
    {
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;
        LastCloseReason = reason;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the window the way the user does, through its own close button.
    /// </summary>
    public void CloseByUser() => Close(DashboardWindowCloseReason.ExplicitUserClose);

    /// <summary>
    /// The monitor is updated before the event is raised, so handlers reading CurrentMonitorId see
    /// the new value.
    /// </summary>
    public void MoveToMonitor(string monitorId)
    {
        CurrentMonitorId = monitorId;
        MonitorChanged?.Invoke(this, monitorId);
    }

    public void ConfigureAgentReturn(Func<Task> returnAction) => ReturnAction = returnAction;

    public void ConfigureLinkedDashboard(Func<int, Task> openLinkedDashboard) => LinkedDashboardAction = openLinkedDashboard;

    public void Dispose() => IsDisposed = true;
}

/// <summary>
/// Created lists the controllers in creation order; OnCreate runs on each one before it is added
/// and returned.
/// </summary>
internal sealed class FakeWindowControllerFactory : IDashboardWindowControllerFactory
{
    public List<FakeWindowController> Created { get; } = new();
    /// <summary>
    /// Lets a test prepare each new controller before the manager uses it.
    /// </summary>
    public Action<FakeWindowController>? OnCreate { get; set; }

    public IDashboardWindowController Create() => Create(DashboardKind.Regular);

    /// <summary>
    /// Passes null through null!, so controllers made by this overload or the parameterless one
    /// report a null PreferredMonitor.
    /// </summary>
    public IDashboardWindowController Create(DashboardKind kind) => Create(kind, null!);

    public IDashboardWindowController Create(DashboardKind kind, string dashboardPreferredMonitor)
    {
        var controller = new FakeWindowController(kind, dashboardPreferredMonitor);
        OnCreate?.Invoke(controller);
        Created.Add(controller);
        return controller;
    }
}
