/*
 * Reopens the dashboards saved from the last session, at most once for each coordinator instance.
 * Overview notifications and authentication changes all call TryStartAsync. Under _sync it checks
 * every start condition and moves the state from Pending to InProgress, so only one run can begin.
 * RestoreAsync then opens the saved references one at a time and traces each result under a shared
 * correlation id. It always finishes in Completed. Losing the overview or authentication,
 * skipping, disposal and shutdown all cancel the run through one linked token source.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Lifecycle;
using AgentDashboard.Preferences;
using AgentDashboard.UserMode.Coordination;

namespace AgentDashboard.Bootstrap.Restoration;

public sealed class StartupDashboardRestorationCoordinator :
    IStartupDashboardRestorationCoordinator,
    IDisposable
{
    private readonly IAuthenticationManager _authenticationManager;
    private readonly IUserModeCoordinator _userModeCoordinator;
    private readonly IApplicationLifecycle _applicationLifecycle;
    private readonly SettingsManager _settingsManager;
    private readonly IDashboardWindowManager _windowManager;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    /// <summary>
    /// Guards the state, both overview flags, _disposed and _runCancellation, so that checking the
    /// start conditions and claiming the run happen as one step.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Set only while a run is in progress and null otherwise.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private StartupDashboardRestorationState _state;
    /// <summary>
    /// Both flags must be true before a run can start.
    /// </summary>
    private bool _overviewAvailable;
    private bool _overviewReady;
    private bool _disposed;

    public StartupDashboardRestorationCoordinator(
        IAuthenticationManager authenticationManager,
        IUserModeCoordinator userModeCoordinator,
        IApplicationLifecycle applicationLifecycle,
        SettingsManager settingsManager,
        IDashboardWindowManager windowManager,
        IDashboardLifecycleDiagnostics diagnostics)
    {
        _authenticationManager = authenticationManager;
        _userModeCoordinator = userModeCoordinator;
        _applicationLifecycle = applicationLifecycle;
        _settingsManager = settingsManager;
        _windowManager = windowManager;
        _diagnostics = diagnostics;
        // The handler stays attached until Dispose removes it.
        _authenticationManager.StateChanged += AuthenticationStateChanged;
    }

    public StartupDashboardRestorationState State
    {
        get { lock (_sync) { return _state; } }
    }

    public void NotifyOverviewAvailable()
    {
        lock (_sync) _overviewAvailable = true;
        // The task is discarded; if any start condition is still unmet, TryStartAsync returns at
        // once and nothing happens.
        _ = TryStartAsync();
    }

    public void NotifyOverviewUnavailable()
    {
        lock (_sync)
        {
            _overviewAvailable = false;
            // Readiness is cleared here as well, so the overview must report ready again after it
            // returns.
            _overviewReady = false;
            // Cancelling leaves the state unchanged, but the run's finally block sets Completed,
            // so a cancelled restoration is not retried.
            _runCancellation?.Cancel();
        }
    }

    public Task NotifyOverviewReadyAsync()
    {
        lock (_sync) _overviewReady = true;
        return TryStartAsync();
    }

    public void SkipPendingRestoration()
    {
        lock (_sync)
        {
            if (_state == StartupDashboardRestorationState.Completed)
                return;

            // A Pending state now never starts; a run in progress is cancelled and still ends in
            // Completed.
            _state = StartupDashboardRestorationState.Completed;
            _runCancellation?.Cancel();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeated calls do nothing.
            if (_disposed)
                return;
            _disposed = true;
            _runCancellation?.Cancel();
        }

        _authenticationManager.StateChanged -= AuthenticationStateChanged;
        _runCancellation?.Dispose();
    }

    private void AuthenticationStateChanged(
        object? sender,
        AuthenticationStateChangedEventArgs args)
    {
        // Every authentication state other than runtime ready counts as losing the overview.
        if (args.CurrentState != AuthenticationRuntimeState.AgentDashboardRuntimeReady)
        {
            NotifyOverviewUnavailable();
            return;
        }

        // Reaching ready retries the start, but it succeeds only if both overview flags are set
        // again.
        _ = TryStartAsync();
    }

    private Task TryStartAsync()
    {
        StartupDashboardReference[] references;
        CancellationToken cancellationToken;

        lock (_sync)
        {
            // Every condition must hold. For example, a ready overview without full user mode
            // returns here and leaves the state Pending, so a later notification can still start
            // the run.
            if (_disposed ||
                _state != StartupDashboardRestorationState.Pending ||
                !_overviewAvailable ||
                !_overviewReady ||
                _applicationLifecycle.IsShutdownRequested ||
                !_userModeCoordinator.IsFullUserModeActive ||
                _authenticationManager.CurrentState !=
                    AuthenticationRuntimeState.AgentDashboardRuntimeReady)
            {
                return Task.CompletedTask;
            }

            _state = StartupDashboardRestorationState.InProgress;
            // The list is copied to an array so the run uses a fixed snapshot. A missing Startup
            // section or list gives an empty run, which still ends in Completed.
            references = _settingsManager.GetSettings().Startup?
                .LastOpenDashboards?
                .ToArray() ?? [];

            // The run can be stopped by shutdown or by a direct Cancel on this source.
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _applicationLifecycle.ShutdownToken);
            cancellationToken = _runCancellation.Token;
        }

        return RestoreAsync(references, cancellationToken);
    }

    private async Task RestoreAsync(
        IReadOnlyList<StartupDashboardReference> references,
        CancellationToken cancellationToken)
    {
        string cycleCorrelation = _diagnostics.CreateCorrelationId();
        _diagnostics.Trace(
            "StartupRestorationStarted",
            correlationId: cycleCorrelation);

        try
        {
            foreach (StartupDashboardReference reference in references)
            {
                // This check stops further opens between entries; an open already in flight
                // depends on the token it was given.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var key = new DashboardWindowKey(reference.Kind, reference.Id);
                try
                {
                    DashboardWindowOpenOutcome outcome = await _windowManager
                        .OpenDashboardAsync(
                            key,
                            DashboardWindowOpenIntent.Restoration,
                            cancellationToken);

                    // Stale and unauthorized outcomes are logged as failures without stopping the
                    // loop; every other outcome is logged as completed.
                    if (outcome is
                        DashboardWindowOpenOutcome.StaleReference or
                        DashboardWindowOpenOutcome.Unauthorized)
                    {
                        _diagnostics.Trace(
                            "StartupRestorationEntryFailed",
                            reference.Id,
                            cycleCorrelation);
                        continue;
                    }

                    _diagnostics.Trace(
                        "StartupRestorationEntryCompleted",
                        reference.Id,
                        cycleCorrelation);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // A cancellation of this run ends it quietly. An OperationCanceledException
                    // thrown while our token is not cancelled goes to the next handler instead,
                    // and the loop continues.
                    return;
                }
                catch (Exception exception)
                {
                    // A failure in one entry is logged, and the next dashboard is tried.
                    _diagnostics.Trace(
                        "StartupRestorationEntryFailed",
                        reference.Id,
                        cycleCorrelation,
                        exception);
                }
            }
        }
        catch (Exception exception)
        {
            // Catches errors thrown outside the per-entry handler, such as while building the
            // window key, so the run still completes.
            _diagnostics.Trace(
                "StartupRestorationFailed",
                correlationId: cycleCorrelation,
                exception: exception);
        }
        finally
        {
            lock (_sync)
            {
                // The state is always Completed here, whether the run finished, failed, was
                // skipped or was cancelled.
                _state = StartupDashboardRestorationState.Completed;
                _runCancellation?.Dispose();
                // Clearing the field makes later Cancel calls in the other methods do nothing.
                _runCancellation = null;
            }

            _diagnostics.Trace(
                "StartupRestorationCompleted",
                correlationId: cycleCorrelation);
        }
    }
}
