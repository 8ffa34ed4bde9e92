/*
 * Coordinates application shutdown and reacts to authentication state changes. The constructor
 * subscribes to StateChanged. When the runtime leaves the ready state, the handler invalidates the
 * overview bridge, closes the settings window, may report and show a session message, and closes
 * dashboard windows in the background. RequestShutdownAsync acts only on its first call: it
 * unsubscribes, invalidates, cancels ShutdownToken and starts a sequence that cleans up dashboard
 * windows before closing the primary window. _syncRoot guards _shutdownTask, and a non-null task
 * is what marks shutdown as requested.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Diagnostics;
using AgentDashboard.NativeSettings;
using AgentDashboard.UserMode.OverviewBridge;

namespace AgentDashboard.Lifecycle;

public sealed class ApplicationLifecycleManager : IApplicationLifecycle, IDisposable
{
    private readonly IDashboardWindowManager _dashboardWindowManager;
    private readonly IAuthenticationManager _authenticationManager;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly IApplicationUserMessageService _userMessageService;
    private readonly DashboardOverviewBridgeSession? _overviewBridgeSession;
    private readonly ISettingsWindowService? _settingsWindowService;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Cancelled on the first shutdown request, so anything holding ShutdownToken sees cancellation
    /// before the dashboard and primary-window cleanup runs.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCancellationTokenSource = new();
    private Task? _shutdownTask;
    private bool _disposed;

    public ApplicationLifecycleManager(
        IDashboardWindowManager dashboardWindowManager,
        IAuthenticationManager authenticationManager,
        IDashboardLifecycleDiagnostics diagnostics,
        IApplicationUserMessageService userMessageService,
        DashboardOverviewBridgeSession? overviewBridgeSession = null,
        ISettingsWindowService? settingsWindowService = null)
    {
        _dashboardWindowManager = dashboardWindowManager;
        _authenticationManager = authenticationManager;
        _diagnostics = diagnostics;
        _userMessageService = userMessageService;
        _overviewBridgeSession = overviewBridgeSession;
        _settingsWindowService = settingsWindowService;
        _authenticationManager.StateChanged += AuthenticationManagerOnStateChanged;
    }

    public bool IsShutdownRequested
    {
        get
        {
            lock (_syncRoot)
            {
                return _shutdownTask is not null;
            }
        }
    }

    public CancellationToken ShutdownToken => _shutdownCancellationTokenSource.Token;

    public Task RequestShutdownAsync(
        Func<CancellationToken, Task> closePrimaryWindowAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(closePrimaryWindowAsync);

        lock (_syncRoot)
        {
            // Only the first caller starts shutdown; later callers get the same task, and their
            // delegate and token are ignored.
            if (_shutdownTask is null)
            {
                // Unsubscribing first stops session-invalidation handling from closing windows
                // alongside the shutdown sequence.
                _authenticationManager.StateChanged -= AuthenticationManagerOnStateChanged;
                _overviewBridgeSession?.Invalidate();
                // The returned task is not awaited, so shutdown goes on without waiting for the
                // settings window to close.
                _settingsWindowService?.CloseForShutdownAsync();
                _shutdownCancellationTokenSource.Cancel();
                // ExecuteShutdownAsync runs synchronously up to its first await while the lock is
                // still held.
                _shutdownTask = ExecuteShutdownAsync(closePrimaryWindowAsync, cancellationToken);
            }

            return _shutdownTask;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _authenticationManager.StateChanged -= AuthenticationManagerOnStateChanged;
        _shutdownCancellationTokenSource.Dispose();
    }

    private async Task ExecuteShutdownAsync(
        Func<CancellationToken, Task> closePrimaryWindowAsync,
        CancellationToken cancellationToken)
    {
        // One correlation id covers the whole sequence, so every trace and report from both steps
        // can be linked.
        var correlationId = _diagnostics.CreateCorrelationId();
        _diagnostics.Trace("ApplicationShutdownStarted", correlationId: correlationId);

        try
        {
            // Each step has its own try block, so a failed or cancelled dashboard cleanup still
            // lets the primary window close; cancellation is only traced, while other exceptions
            // are reported as ShutdownFailure.
            await _dashboardWindowManager.ShutdownAsync(cancellationToken);
        }
        catch (OperationCanceledException exception)
        {
            _diagnostics.Trace("ApplicationShutdownDashboardCleanupCancelled", correlationId: correlationId, exception: exception);
        }
        catch (Exception exception)
        {
            _diagnostics.Report(AppErrorCatalog.ShutdownFailure("DashboardCleanup", correlationId, exception));
        }

        try
        {
            await closePrimaryWindowAsync(cancellationToken);
            _diagnostics.Trace("ApplicationPrimaryWindowCloseRequested", correlationId: correlationId);
        }
        catch (OperationCanceledException exception)
        {
            _diagnostics.Trace("ApplicationPrimaryWindowCloseCancelled", correlationId: correlationId, exception: exception);
        }
        catch (Exception exception)
        {
            _diagnostics.Report(AppErrorCatalog.ShutdownFailure("PrimaryWindowClose", correlationId, exception));
        }
    }

    /// <summary>
    /// Example: Ready to SignedOut invalidates the bridge, closes settings and closes dashboards
    /// without a message. Ready to any other non-awaiting state also reports AGD-AUT-001 and shows
    /// its message. Moving into Ready or AwaitingWebAuthentication does nothing.
    /// </summary>
    private void AuthenticationManagerOnStateChanged(object? sender, AuthenticationStateChangedEventArgs e)
    {
        if (_disposed || IsShutdownRequested)
        {
            return;
        }

        if (e.CurrentState == AuthenticationRuntimeState.AgentDashboardRuntimeReady)
        {
            return;
        }

        if (e.CurrentState == AuthenticationRuntimeState.AwaitingWebAuthentication)
        {
            return;
        }

        _overviewBridgeSession?.Invalidate();
        _settingsWindowService?.CloseForSessionInvalidationAsync();

        // The user is told only when the session leaves the ready state for something other than a
        // deliberate sign-out; other non-ready transitions close content silently.
        if (e.PreviousState == AuthenticationRuntimeState.AgentDashboardRuntimeReady
            && e.CurrentState != AuthenticationRuntimeState.AwaitingWebAuthentication
            && e.CurrentState != AuthenticationRuntimeState.SignedOut)
        {
            var correlationId = _diagnostics.CreateCorrelationId();
            _diagnostics.Report(AppErrorCatalog.AuthenticationInvalidated(correlationId));
            _userMessageService.Show(AppErrorCatalog.AuthenticationInvalidatedMessage(correlationId));
        }

        // Fire-and-forget; CloseProtectedContentAsync catches every exception itself, so none goes
        // unobserved.
        _ = CloseProtectedContentAsync();
    }

    /// <summary>
    /// Uses a fresh correlation id, separate from the one attached to any message shown by the
    /// handler.
    /// </summary>
    private async Task CloseProtectedContentAsync()
    {
        var correlationId = _diagnostics.CreateCorrelationId();
        try
        {
            _diagnostics.Trace("ProtectedContentCloseRequested", correlationId: correlationId);
            await _dashboardWindowManager.CloseDashboardAsync(DashboardWindowCloseReason.SessionInvalidation);
            _diagnostics.Trace("ProtectedContentCloseCompleted", correlationId: correlationId);
        }
        catch (OperationCanceledException exception)
        {
            _diagnostics.Trace("ProtectedContentCloseCancelled", correlationId: correlationId, exception: exception);
        }
        catch (Exception exception)
        {
            _diagnostics.Report(AppErrorCatalog.ShutdownFailure("ProtectedContentClose", correlationId, exception));
        }
    }
}
