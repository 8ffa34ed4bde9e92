/*
 * Keeps one window controller per dashboard key, creating it through a reservation so concurrent
 * opens of the same key share one creation, and committing it only if no close or shutdown
 * happened meanwhile. Regular dashboards are held to a single window: opening another regular key
 * navigates or replaces the content of the open one and re-keys its registration, and the overview
 * is hidden while one is shown and reactivated when it leaves. A per-key intent counter, raised on
 * every explicit close, decides whether a finished open may still be committed and recorded in
 * startup settings with its monitor. Close-all and shutdown cancel pending creations through
 * shared tokens, while controller Closed and MonitorChanged events feed back into the same maps.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Diagnostics;
using AgentDashboard.Preferences;

namespace AgentDashboard.Dashboards.Windowing;

/// <summary>
/// UI-thread coordinator; owns registrations, reservations, generation checks, and causal return-to-Overview.
/// </summary>
public sealed class DashboardWindowManager : IDashboardWindowManager, IDashboardWindowSnapshotSource, IDisposable
{
    private readonly IDashboardWindowControllerFactory _controllerFactory;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly IApplicationUserMessageService _userMessageService;
    /// <summary>
    /// When null, nothing hides or reactivates the overview.
    /// </summary>
    private readonly AgentDashboard.UserMode.Coordination.IOverviewActivationService? _overviewActivationService;
    /// <summary>
    /// When null, no preferred monitor is read and no startup dashboard is recorded, so
    /// TryEnsureExplicitIntent always reports false.
    /// </summary>
    private readonly SettingsManager? _settingsManager;
    /// <summary>
    /// Most reads and writes of the maps, _legacyKey, _closeSource and the shutdown flag go through
    /// this lock; no await can happen while it is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Committed windows by key; an entry appears only after CreateRegistrationAsync finished every
    /// step and passed the intent check, and it is removed before its controller is closed.
    /// </summary>
    private readonly Dictionary<DashboardWindowKey, WindowRegistration> _registrations = new();
    /// <summary>
    /// In-flight creations by key; a second open of the same key awaits the existing task instead
    /// of creating another window.
    /// </summary>
    private readonly Dictionary<DashboardWindowKey, DashboardReservation> _reservations = new();
    /// <summary>
    /// Per-key counter raised by every MarkExplicitClose, with missing keys reading as 0; an open
    /// captures it first and commits or records startup intent only if it is unchanged.
    /// </summary>
    private readonly Dictionary<DashboardWindowKey, long> _intentVersions = new();
    /// <summary>
    /// Last monitor id acted on per registration, keyed by the registration object itself;
    /// OnMonitorChanged writes settings only when a new id differs from it.
    /// </summary>
    private readonly Dictionary<WindowRegistration, string> _confirmedMonitorIds = new();
    /// <summary>
    /// Cancelled once by shutdown or disposal and never replaced, so every token linked to it
    /// afterwards is already cancelled.
    /// </summary>
    private readonly CancellationTokenSource _shutdownSource = new();
    /// <summary>
    /// Replaced after each close-all cancels it, so creations started before a close-all abort
    /// while later ones get a fresh token.
    /// </summary>
    private CancellationTokenSource _closeSource = new();
    /// <summary>
    /// Serializes ShowDashboardAsync calls with each other.
    /// </summary>
    private readonly SemaphoreSlim _legacyGate = new(1, 1);
    /// <summary>
    /// Serializes regular-kind opens and ShowDashboardAsync's in-place swap, so finding an existing
    /// regular window and then replacing, swapping or creating one is not interleaved with another.
    /// </summary>
    private readonly SemaphoreSlim _regularReplacementGate = new(1, 1);
    private bool _shutdownRequested;
    private bool _disposed;
    /// <summary>
    /// Key of the window last shown through ShowDashboardAsync; cleared when that window closes or
    /// returns, and moved along when the window is re-keyed.
    /// </summary>
    private DashboardWindowKey? _legacyKey;

    /// <summary>
    /// Raised synchronously after the set of open windows may have changed.
    /// </summary>
    public event EventHandler? OpenWindowsChanged;

    public DashboardWindowManager(
        IDashboardWindowControllerFactory controllerFactory,
        IDashboardLifecycleDiagnostics? diagnostics = null,
        IApplicationUserMessageService? userMessageService = null,
        AgentDashboard.UserMode.Coordination.IOverviewActivationService? overviewActivationService = null,
        SettingsManager? settingsManager = null)
    {
        _controllerFactory = controllerFactory;
        // Missing diagnostics and message services fall back to a no-op diagnostics sink and a
        // message-box based service, so later code never null-checks them.
        _diagnostics = diagnostics ?? NullDashboardLifecycleDiagnostics.Instance;
        _userMessageService = userMessageService
            ?? new ApplicationUserMessageService(new MessageBoxDialogService());
        _overviewActivationService = overviewActivationService;
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// Single-window entry point: if the window last shown here is a regular dashboard and a
    /// different regular key is requested, that window navigates in place; otherwise the request
    /// goes through the keyed open path. Rejection surfaces as OperationCanceledException and
    /// failure as InvalidOperationException.
    /// </summary>
    public async Task ShowDashboardAsync(DashboardNavigationRequest request, CancellationToken cancellationToken = default)
    {
        await _legacyGate.WaitAsync(cancellationToken);
        bool replacementGateHeld = false;
        try
        {
            ThrowIfDisposed();
            // Shutdown is reported as cancellation rather than as failure.
            if (IsShutdownRequested())
            {
                throw new OperationCanceledException(cancellationToken);
            }

            DashboardWindowKey key = new DashboardWindowKey(request.Kind, request.DashboardId);
            WindowRegistration? legacy;
            lock (_sync)
            {
                // _legacyKey may name a key whose window is already gone; legacy then stays null
                // and the keyed path runs.
                legacy = _legacyKey.HasValue && _registrations.TryGetValue(_legacyKey.Value, out WindowRegistration? value)
                    ? value
                    : null;
            }

            if (legacy is not null
                && legacy.Key.Kind == DashboardKind.Regular
                && key.Kind == DashboardKind.Regular
                && legacy.Key != key)
            {
                await _regularReplacementGate.WaitAsync(cancellationToken);
                replacementGateHeld = true;
                DashboardWindowKey previousKey = legacy.Key;
                // Captured before the await, so a close of the new key during navigation makes
                // TryEnsureExplicitIntent below skip recording it.
                long intentVersion = CaptureIntentVersion(key);
                await legacy.Controller.ShowDashboardAsync(
                    request,
                    _diagnostics.CreateCorrelationId(),
                    cancellationToken);
                // The window may have closed or been re-keyed during navigation; only the same
                // registration object under the old key is moved, otherwise the swap is reported
                // as cancelled.
                lock (_sync)
                {
                    if (!_registrations.TryGetValue(previousKey, out WindowRegistration? current) || !ReferenceEquals(current, legacy))
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    _registrations.Remove(previousKey);
                    // Key changes on the same registration object, so the Closed and
                    // MonitorChanged handlers captured at creation follow the new key.
                    legacy.Key = key;
                    _registrations[key] = legacy;
                    _legacyKey = key;
                }

                // The earlier callback captured the old key; without rewiring, a return from this
                // window would look up previousKey, find no registration and leave the window
                // open.
                legacy.Controller.ConfigureAgentReturn(() => ReturnToOverviewAsync(key, _shutdownSource.Token));
                legacy.Controller.Activate();
                // The old dashboard counts as explicitly closed: its intent version rises and it
                // leaves the startup list, so swapping A for B leaves only B to reopen on the next
                // start.
                MarkExplicitClose(previousKey);
                TryEnsureExplicitIntent(key, intentVersion);
                RaiseOpenWindowsChanged();
                return;
            }

            // The outcome is remembered as the legacy window only when it is Opened or Activated.
            DashboardWindowOpenOutcome outcome = await OpenDashboardAsync(key, cancellationToken);
            if (outcome == DashboardWindowOpenOutcome.Rejected)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            if (outcome == DashboardWindowOpenOutcome.Failed)
            {
                throw new InvalidOperationException("Dashboard window creation failed.");
            }

            lock (_sync)
            {
                _legacyKey = key;
            }
        }
        finally
        {
            if (replacementGateHeld)
            {
                _regularReplacementGate.Release();
            }

            _legacyGate.Release();
        }
    }

    /// <summary>
    /// Explicit user intent is the default for keyed opens.
    /// </summary>
    public Task<DashboardWindowOpenOutcome> OpenDashboardAsync(
        DashboardWindowKey key,
        CancellationToken cancellationToken = default) =>
        OpenDashboardAsync(key, DashboardWindowOpenIntent.ExplicitUser, cancellationToken);

    /// <summary>
    /// With multiple regular dashboards allowed in settings, a regular request goes straight to the
    /// keyed open path, which reuses any open regular window by replacing its content; otherwise,
    /// and for other kinds, it takes the ShowDashboardAsync route and becomes the legacy window.
    /// </summary>
    public async Task ShowLinkedDashboardAsync(
        DashboardNavigationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null settings manager makes this false.
        bool childDashboardAllowed = request.Kind == DashboardKind.Regular
            && _settingsManager?.GetSettings().AgentDashboard.AllowMultipleRegularDashboards == true;
        if (!childDashboardAllowed)
        {
            await ShowDashboardAsync(request, cancellationToken);
            return;
        }

        DashboardWindowOpenOutcome outcome = await OpenDashboardAsync(
            new DashboardWindowKey(request.Kind, request.DashboardId),
            DashboardWindowOpenIntent.ExplicitUser,
            cancellationToken);
        if (outcome == DashboardWindowOpenOutcome.Rejected)
        {
            throw new OperationCanceledException(cancellationToken);
        }

        if (outcome == DashboardWindowOpenOutcome.Failed)
        {
            throw new InvalidOperationException("Dashboard window creation failed.");
        }
    }

    public async Task<DashboardWindowOpenOutcome> OpenDashboardAsync(
        DashboardWindowKey key,
        DashboardWindowOpenIntent intent,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The key is rebuilt through TryCreate and the rebuilt value replaces the argument; a key
        // it refuses is Rejected before any state is touched.
        if (!DashboardWindowKey.TryCreate(key.DashboardId, key.Kind, out key))
        {
            return DashboardWindowOpenOutcome.Rejected;
        }

        if (key.Kind == DashboardKind.Regular)
        {
            await _regularReplacementGate.WaitAsync(cancellationToken);
            try
            {
                return await OpenDashboardCoreAsync(key, intent, cancellationToken);
            }
            finally
            {
                _regularReplacementGate.Release();
            }
        }

        return await OpenDashboardCoreAsync(key, intent, cancellationToken);
    }

    /// <summary>
    /// Decides under one lock between four cases in priority order: another regular window exists
    /// (replace its content), the key is already open (activate it), a creation is pending (join
    /// it), or nothing exists (start a reservation). Example: with regular A open, opening regular
    /// B takes the first case even if B has a pending reservation.
    /// </summary>
    private async Task<DashboardWindowOpenOutcome> OpenDashboardCoreAsync(
        DashboardWindowKey key,
        DashboardWindowOpenIntent intent,
        CancellationToken cancellationToken)
    {
        long intentVersion = CaptureIntentVersion(key);
        DashboardReservation? reservation;
        WindowRegistration? existing;
        WindowRegistration? existingRegular;
        lock (_sync)
        {
            if (_shutdownRequested)
            {
                return DashboardWindowOpenOutcome.Rejected;
            }

            // For a regular key, any open regular window under another key wins over every other
            // case.
            existingRegular = key.Kind == DashboardKind.Regular
                ? _registrations.Values.FirstOrDefault(registration =>
                    registration.Key.Kind == DashboardKind.Regular && registration.Key != key)
                : null;
            if (existingRegular is not null)
            {
                existing = null;
                reservation = null;
            }
            else if (_registrations.TryGetValue(key, out existing))
            {
                reservation = null;
            }
            else if (_reservations.TryGetValue(key, out reservation))
            {
                existing = null;
            }
            else
            {
                // The linked source joins the first caller's token, shutdown and the current
                // close-all token; cancelling any of them aborts the shared creation for every
                // waiter, and the reservation owns and later disposes it.
                CancellationTokenSource closeSource = _closeSource;
                CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    _shutdownSource.Token,
                    closeSource.Token);
                // CreateRegistrationAsync starts here and runs synchronously up to its first await
                // while _sync is held; the lock it takes inside is reentrant for this thread.
                reservation = new DashboardReservation(
                    CreateRegistrationAsync(key, linked.Token, intentVersion, intent),
                    linked);
                _reservations[key] = reservation;
                existing = null;
            }
        }

        if (existingRegular is not null)
        {
            return await ReplaceRegularDashboardAsync(existingRegular, key, intent, intentVersion, cancellationToken);
        }

        if (existing is not null)
        {
            try
            {
                // An already open window is only activated; no monitor is persisted on this path.
                existing.Controller.Activate();
                if (key.Kind == DashboardKind.Regular)
                {
                    // Any other regular windows still registered are closed, leaving this one as
                    // the only regular window.
                    CloseOtherRegularDashboards(key);
                }

                if (key.Kind == DashboardKind.Regular && _overviewActivationService is not null)
                {
                    await _overviewActivationService.HideAsync();
                }

                // Only explicit opens re-add the key to startup settings; restoration opens leave
                // the list as it is.
                if (intent == DashboardWindowOpenIntent.ExplicitUser)
                {
                    TryEnsureExplicitIntent(key, intentVersion);
                }

                RaiseOpenWindowsChanged();
                return DashboardWindowOpenOutcome.Activated;
            }
            catch
            {
                // Any exception from activation or hiding yields Failed without a report or user
                // message.
                return DashboardWindowOpenOutcome.Failed;
            }
        }

        try
        {
            // WaitAsync stops only this caller's wait on cancellation; the creation itself follows
            // the reservation's own linked token.
            WindowRegistration created = await reservation!.Task.WaitAsync(cancellationToken);
            created.Controller.Activate();
            if (key.Kind == DashboardKind.Regular)
            {
                CloseOtherRegularDashboards(key);
            }

            if (key.Kind == DashboardKind.Regular && _overviewActivationService is not null)
            {
                await _overviewActivationService.HideAsync();
            }

            // The monitor is persisted only when startup intent was actually recorded, meaning the
            // intent version still matched and the settings manager reported success.
            if (intent == DashboardWindowOpenIntent.ExplicitUser && TryEnsureExplicitIntent(key, intentVersion))
            {
                PersistCurrentMonitor(key, created);
            }

            return DashboardWindowOpenOutcome.Opened;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any source, including a failed intent check or shutdown inside
            // CreateRegistrationAsync, maps to Rejected.
            return DashboardWindowOpenOutcome.Rejected;
        }
        catch (Exception exception)
        {
            // Other failures are reported with the KeyedCreate context and shown to the user under
            // the same correlation id; CreateRegistrationAsync has already closed and disposed the
            // controller.
            string correlationId = _diagnostics.CreateCorrelationId();
            _diagnostics.Report(
                AppErrorCatalog.DashboardOpenFailure(
                    "KeyedCreate",
                    key.DashboardId,
                    correlationId,
                    exception,
                    AppErrorCategory.Window));
            _userMessageService.Show(
                AppErrorCatalog.DashboardOpenFailureMessage(correlationId));
            return DashboardWindowOpenOutcome.Failed;
        }
        finally
        {
            // Joining callers reach this too, and a caller whose own wait was cancelled leaves while
            // the shared creation may still run, so the reservation is completed only once that
            // creation has ended; removal is by identity and Dispose is idempotent, so the
            // reservation is removed and disposed at most once.
            _ = reservation!.Task.ContinueWith(
                _ => CompleteReservation(key, reservation),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Entries are removed under the lock before their controllers close, so any later
    /// OnControllerClosed finds nothing to remove. LifecycleCloseAll is not an explicit reason, so
    /// the closed dashboards keep their startup entries and intent versions, and OnControllerClosed
    /// does not reactivate the overview for it.
    /// </summary>
    private void CloseOtherRegularDashboards(DashboardWindowKey key)
    {
        WindowRegistration[] others;
        lock (_sync)
        {
            others = _registrations.Values
                .Where(registration =>
                    registration.Key.Kind == DashboardKind.Regular && registration.Key != key)
                .ToArray();
            foreach (WindowRegistration other in others)
            {
                _registrations.Remove(other.Key);
            }
        }

        foreach (WindowRegistration other in others)
        {
            CloseRegistration(other, DashboardWindowCloseReason.LifecycleCloseAll);
        }

        if (others.Length > 0)
        {
            RaiseOpenWindowsChanged();
        }
    }

    /// <summary>
    /// Keeps the open regular window and swaps its content to key instead of creating a second
    /// window, then re-keys the registration.
    /// </summary>
    private async Task<DashboardWindowOpenOutcome> ReplaceRegularDashboardAsync(
        WindowRegistration registration,
        DashboardWindowKey key,
        DashboardWindowOpenIntent intent,
        long intentVersion,
        CancellationToken cancellationToken)
    {
        DashboardWindowKey previousKey = registration.Key;
        string correlationId = _diagnostics.CreateCorrelationId();
        try
        {
            CancellationTokenSource closeSource;
            // Read under the lock because close-all replaces _closeSource.
            lock (_sync)
            {
                closeSource = _closeSource;
            }

            // The linked source lives only for this call; cancellation by the caller, shutdown or
            // a close-all rejects the replacement.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _shutdownSource.Token,
                closeSource.Token);
            await registration.Controller.ReplaceDashboardAsync(
                new DashboardNavigationRequest(key.Kind, key.DashboardId),
                correlationId,
                linked.Token);
            lock (_sync)
            {
                // The re-key is dropped if shutdown started or the window closed or was re-keyed
                // while its content was being replaced.
                if (_shutdownRequested
                    || !_registrations.TryGetValue(previousKey, out WindowRegistration? current)
                    || !ReferenceEquals(current, registration))
                {
                    throw new OperationCanceledException(linked.Token);
                }

                _registrations.Remove(previousKey);
                registration.Key = key;
                _registrations[key] = registration;
                // The legacy pointer follows the window only if it pointed at it before.
                if (_legacyKey == previousKey)
                {
                    _legacyKey = key;
                }
            }

            // Rewired so that returning from this window targets the new key rather than
            // previousKey.
            registration.Controller.ConfigureAgentReturn(() => ReturnToOverviewAsync(key, _shutdownSource.Token));
            if (_overviewActivationService is not null)
            {
                await _overviewActivationService.HideAsync();
            }

            // For explicit opens the previous dashboard leaves startup settings and the new one is
            // recorded with its monitor; restoration replacements leave settings as they are.
            if (intent == DashboardWindowOpenIntent.ExplicitUser)
            {
                MarkExplicitClose(previousKey);
                if (TryEnsureExplicitIntent(key, intentVersion))
                {
                    PersistCurrentMonitor(key, registration);
                }
            }

            RaiseOpenWindowsChanged();
            return DashboardWindowOpenOutcome.Opened;
        }
        catch (OperationCanceledException)
        {
            return DashboardWindowOpenOutcome.Rejected;
        }
        catch (Exception exception)
        {
            // Failures are reported under the AgentContentReplacement context and shown to the
            // user with the replacement's correlation id; the window itself is not closed here.
            _diagnostics.Report(
                AppErrorCatalog.DashboardOpenFailure(
                    "AgentContentReplacement",
                    key.DashboardId,
                    correlationId,
                    exception,
                    AppErrorCategory.Window));
            _userMessageService.Show(
                AppErrorCatalog.DashboardOpenFailureMessage(correlationId));
            return DashboardWindowOpenOutcome.Failed;
        }
    }

    /// <summary>
    /// Removes the registration, activates the overview, and only then closes the window with
    /// AgentReturnToOverview. OnControllerClosed excludes that reason from restoring the overview,
    /// so it is not activated a second time when the controller reports it as its last close
    /// reason.
    /// </summary>
    public async Task ReturnToOverviewAsync(DashboardWindowKey key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Raising the version first makes any open of this key still in flight fail its commit
        // check.
        MarkExplicitClose(key);
        WindowRegistration? registration;
        lock (_sync)
        {
            if (_registrations.TryGetValue(key, out registration))
            {
                _registrations.Remove(key);
            }

            if (_legacyKey == key)
            {
                _legacyKey = null;
            }
        }

        if (!_shutdownRequested && _overviewActivationService is not null)
        {
            await _overviewActivationService.ActivateAsync(cancellationToken);
        }

        if (registration is not null)
        {
            CloseRegistration(registration, DashboardWindowCloseReason.AgentReturnToOverview);
        }

        if (registration is not null)
        {
            RaiseOpenWindowsChanged();
        }
    }

    /// <summary>
    /// ExplicitUserClose and AgentReturnToOverview count as the user's decision and drop the key
    /// from startup settings; other reasons keep it for the next start. Completes synchronously.
    /// </summary>
    public Task CloseDashboardAsync(
        DashboardWindowKey key,
        DashboardWindowCloseReason reason = DashboardWindowCloseReason.ExplicitUserClose,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (reason == DashboardWindowCloseReason.ExplicitUserClose
            || reason == DashboardWindowCloseReason.AgentReturnToOverview)
        {
            MarkExplicitClose(key);
        }
        WindowRegistration? registration;
        DashboardReservation? reservation;
        lock (_sync)
        {
            if (_registrations.TryGetValue(key, out registration))
            {
                _registrations.Remove(key);
            }

            // A pending creation for the key is removed and cancelled, so once the cancellation
            // reaches CreateRegistrationAsync it rolls back its window and its opener gets
            // Rejected.
            _reservations.Remove(key, out reservation);
            if (_legacyKey == key)
            {
                _legacyKey = null;
            }
        }

        reservation?.Cancellation.Cancel();
        reservation?.Dispose();
        if (registration is not null)
        {
            CloseRegistration(registration, reason);
        }

        if (registration is not null || reservation is not null)
        {
            RaiseOpenWindowsChanged();
        }

        return Task.CompletedTask;
    }

    public Task CloseDashboardAsync(CancellationToken cancellationToken = default) =>
        CloseDashboardAsync(DashboardWindowCloseReason.LifecycleCloseAll, cancellationToken);

    /// <summary>
    /// Closes every window and pending creation with reason; unlike the per-key close it does not
    /// call MarkExplicitClose, so intent versions and startup entries stay as they are. Completes
    /// synchronously.
    /// </summary>
    public async Task CloseDashboardAsync(
        DashboardWindowCloseReason reason,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        WindowRegistration[] registrations;
        DashboardReservation[] reservations;
        lock (_sync)
        {
            // Cancelling and replacing under one lock means creations linked to the old token
            // abort, while an open that starts right after this gets the fresh token and proceeds.
            _closeSource.Cancel();
            _closeSource = new CancellationTokenSource();
            registrations = _registrations.Values.ToArray();
            reservations = _reservations.Values.ToArray();
            _registrations.Clear();
            _reservations.Clear();
            _legacyKey = null;
        }

        foreach (DashboardReservation pending in reservations)
        {
            pending.Cancellation.Cancel();
            pending.Dispose();
        }

        foreach (WindowRegistration registration in registrations)
        {
            CloseRegistration(registration, reason);
        }

        if (registrations.Length > 0 || reservations.Length > 0)
        {
            RaiseOpenWindowsChanged();
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Shutdown is one-way: the flag and cancelled token stay set, so every later open is Rejected
    /// and ShowDashboardAsync throws OperationCanceledException. The windows are then closed with
    /// ApplicationShutdown.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _shutdownRequested = true;
            _shutdownSource.Cancel();
        }
        await CloseDashboardAsync(DashboardWindowCloseReason.ApplicationShutdown, cancellationToken);
    }

    /// <summary>
    /// A second call returns at once. Pending creations are cancelled and windows closed with
    /// FatalRuntimeCleanup before the token sources and gates are disposed; the open entry points
    /// throw ObjectDisposedException afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _shutdownRequested = true;
        _shutdownSource.Cancel();
        WindowRegistration[] registrations;
        DashboardReservation[] reservations;
        lock (_sync)
        {
            registrations = _registrations.Values.ToArray();
            reservations = _reservations.Values.ToArray();
            _registrations.Clear();
            _reservations.Clear();
        }

        foreach (DashboardReservation reservation in reservations)
        {
            reservation.Cancellation.Cancel();
            reservation.Dispose();
        }

        foreach (WindowRegistration registration in registrations)
        {
            CloseRegistration(registration, DashboardWindowCloseReason.FatalRuntimeCleanup);
        }

        if (registrations.Length > 0 || reservations.Length > 0)
        {
            RaiseOpenWindowsChanged();
        }

        _shutdownSource.Dispose();
        _closeSource.Dispose();
        _legacyGate.Dispose();
        _regularReplacementGate.Dispose();
    }

    /// <summary>
    /// Builds and shows a controller for key, registering it only at the end. The preferred monitor
    /// comes from the startup entry of the same kind and id, or null when there is none. Steps run
    /// as show, initialize, navigate, and for restoration also wait until ready; any failure or
    /// changed intent version closes the window with ReservationRollback, disposes it and rethrows
    /// to the reservation's waiters.
    /// </summary>
    private async Task<WindowRegistration> CreateRegistrationAsync(
        DashboardWindowKey key,
        CancellationToken callerToken,
        long intentVersion,
        DashboardWindowOpenIntent intent)
    {
        string? monitorId = _settingsManager?.GetSettings().Startup
            ?.LastOpenDashboards?.FirstOrDefault(r => r.Kind == key.Kind && r.Id == key.DashboardId)
            ?.PreferredMonitor;
        IDashboardWindowController controller = _controllerFactory.Create(key.Kind, monitorId);
        var registration = new WindowRegistration(key, controller);
        // The window's return and linked-dashboard requests are routed back into this manager with
        // the shutdown token; only agent dashboards, whose bar menu lists the linked dashboards,
        // get the linked-dashboard callback.
        controller.ConfigureAgentReturn(
            () => ReturnToOverviewAsync(key, _shutdownSource.Token));
        if (key.Kind == DashboardKind.Agent)
        {
            controller.ConfigureLinkedDashboard(
                id => ShowLinkedDashboardAsync(
                    new DashboardNavigationRequest(id),
                    _shutdownSource.Token));
        }

        // Handlers are attached before ShowAsync and capture the registration object, so they keep
        // working after a re-key changes its Key.
        controller.Closed += (_, _) => OnControllerClosed(registration);
        controller.MonitorChanged += (_, monitorId) => OnMonitorChanged(registration, monitorId);
        CancellationTokenSource closeSource;
        lock (_sync)
        {
            closeSource = _closeSource;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            callerToken,
            _shutdownSource.Token,
            closeSource.Token);
        try
        {
            await controller.ShowAsync(linked.Token);
            string correlationId = _diagnostics.CreateCorrelationId();
            await controller.InitializeAsync(correlationId, linked.Token);
            await controller.ShowDashboardAsync(
                new DashboardNavigationRequest(key.Kind, key.DashboardId),
                correlationId,
                linked.Token);
            if (intent == DashboardWindowOpenIntent.Restoration)
            {
                await controller.WaitUntilReadyAsync(linked.Token);
            }

            lock (_sync)
            {
                // Example: an open captures version 0; the user closes the key while the window
                // initializes, raising it to 1; this check then fails and the new window is rolled
                // back instead of appearing.
                if (_shutdownRequested || !IsIntentVersion(key, intentVersion))
                {
                    throw new OperationCanceledException(linked.Token);
                }

                _registrations[key] = registration;
                // The monitor at commit time becomes the baseline for OnMonitorChanged.
                _confirmedMonitorIds[registration] = controller.CurrentMonitorId;
            }
            RaiseOpenWindowsChanged();
            return registration;
        }
        catch
        {
            // Close errors during rollback are ignored so Dispose still runs and the original
            // exception is rethrown.
            try
            {
                controller.Close(DashboardWindowCloseReason.ReservationRollback);
            }
            catch
            {
            }

            controller.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs when a controller reports it closed, whether the user or the manager closed it. The
    /// entry is removed only if the map still holds this same object, so a stale event cannot
    /// remove a newer window under the same key.
    /// </summary>
    private void OnControllerClosed(WindowRegistration registration)
    {
        // Only these two reasons count as the user's decision and drop the key from startup
        // settings.
        bool explicitClose = registration.Controller.LastCloseReason is
            DashboardWindowCloseReason.ExplicitUserClose or DashboardWindowCloseReason.AgentReturnToOverview;
        // The overview comes back when a regular window closes for any other reason, such as the
        // user closing it; ReturnToOverviewAsync activates it itself, and LifecycleCloseAll is
        // used by swaps and close-all.
        bool restoreOverview = registration.Key.Kind == DashboardKind.Regular
            && registration.Controller.LastCloseReason
                is not DashboardWindowCloseReason.AgentReturnToOverview
                and not DashboardWindowCloseReason.LifecycleCloseAll;
        lock (_sync)
        {
            if (_registrations.TryGetValue(registration.Key, out WindowRegistration? current)
                && ReferenceEquals(current, registration))
            {
                _registrations.Remove(registration.Key);
            }

            if (_legacyKey == registration.Key)
            {
                _legacyKey = null;
            }
        }

        if (restoreOverview && !_shutdownRequested && _overviewActivationService is not null)
        {
            // The activation task is discarded, so its failures are not observed here.
            _ = _overviewActivationService.ActivateAsync();
        }

        // Dropping the baseline stops later MonitorChanged events for this registration from
        // writing settings.
        _confirmedMonitorIds.Remove(registration);
        if (explicitClose)
        {
            MarkExplicitClose(registration.Key);
        }

        RaiseOpenWindowsChanged();
    }

    /// <summary>
    /// Returns a copy ordered by kind, then id; pending reservations are not included.
    /// </summary>
    public IReadOnlyList<DashboardWindowKey> GetOpenWindowsSnapshot()
    {
        lock (_sync)
        {
            return _registrations.Keys
                .OrderBy(key => key.Kind)
                .ThenBy(key => key.DashboardId)
                .ToArray();
        }
    }

    /// <summary>
    /// Handler exceptions are traced and swallowed so a failing subscriber cannot break the open or
    /// close path that raised the event.
    /// </summary>
    private void RaiseOpenWindowsChanged()
    {
        try
        {
            OpenWindowsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _diagnostics.Trace("OpenWindowsSnapshotPublicationFailed", exception: exception);
        }
    }

    /// <summary>
    /// Persists a monitor move only for a registration still committed under its key with a
    /// baseline, and only when the new id differs ordinally from that baseline; a repeat of the
    /// same id writes nothing. The baseline is updated under the lock before the settings write.
    /// </summary>
    private void OnMonitorChanged(WindowRegistration registration, string? monitorId)
    {
        lock (_sync)
        {
            if (!_registrations.TryGetValue(registration.Key, out WindowRegistration? current)
                || !ReferenceEquals(current, registration)
                || !_confirmedMonitorIds.TryGetValue(registration, out string? previous)
                || string.Equals(previous, monitorId, StringComparison.Ordinal))
            {
                return;
            }

            _confirmedMonitorIds[registration] = monitorId;
        }

        try
        {
            // A failed write is only traced; the baseline already holds the new id, so the same id
            // is not retried.
            _settingsManager?.UpdateStartupDashboardMonitor(registration.Key, monitorId);
        }
        catch (Exception exception)
        {
            _diagnostics.Trace(
                "DashboardMonitorUpdateFailed",
                registration.Key.DashboardId,
                exception: exception);
        }
    }

    /// <summary>
    /// Writes the controller's current monitor without updating the baseline in
    /// _confirmedMonitorIds.
    /// </summary>
    private void PersistCurrentMonitor(DashboardWindowKey key, WindowRegistration registration)
    {
        string? monitorId = registration.Controller.CurrentMonitorId;
        try
        {
            _settingsManager?.UpdateStartupDashboardMonitor(key, monitorId);
        }
        catch (Exception exception)
        {
            _diagnostics.Trace(
                "DashboardMonitorUpdateFailed",
                key.DashboardId,
                exception: exception);
        }
    }

    /// <summary>
    /// Close errors are swallowed, and the controller is disposed either way.
    /// </summary>
    private void CloseRegistration(WindowRegistration registration, DashboardWindowCloseReason reason)
    {
        try
        {
            registration.Controller.Close(reason);
        }
        catch
        {
        }
        finally
        {
            registration.Controller.Dispose();
        }
    }


    /// <summary>
    /// Keys never closed explicitly read as version 0.
    /// </summary>
    private long CaptureIntentVersion(DashboardWindowKey key)
    {
        lock (_sync)
        {
            return _intentVersions.TryGetValue(key, out long value) ? value : 0;
        }
    }

    /// <summary>
    /// Takes _sync and calls CaptureIntentVersion, which takes it again; the monitor is reentrant
    /// on the same thread.
    /// </summary>
    private bool IsIntentVersion(DashboardWindowKey key, long version)
    {
        lock (_sync)
        {
            return CaptureIntentVersion(key) == version;
        }
    }

    /// <summary>
    /// Raises the key's version by one, for example 0 to 1, invalidating every open that captured
    /// the old value, then removes the key from startup settings; a removal failure is traced and
    /// the version change stands.
    /// </summary>
    private void MarkExplicitClose(DashboardWindowKey key)
    {
        lock (_sync)
        {
            _intentVersions[key] = CaptureIntentVersion(key) + 1;
        }

        try
        {
            _settingsManager?.RemoveStartupDashboard(key);
        }
        catch (Exception exception)
        {
            _diagnostics.Trace("DashboardIntentRemoveFailed", key.DashboardId, exception: exception);
        }
    }

    /// <summary>
    /// Records key as a startup dashboard only if no explicit close happened since version was
    /// captured; returns true only when a settings manager exists and reports success.
    /// </summary>
    private bool TryEnsureExplicitIntent(DashboardWindowKey key, long version)
    {
        if (!IsIntentVersion(key, version))
        {
            return false;
        }

        try
        {
            return _settingsManager?.EnsureStartupDashboard(key) is true;
        }
        catch (Exception exception)
        {
            _diagnostics.Trace("DashboardIntentAddFailed", key.DashboardId, exception: exception);
            return false;
        }
    }

    private bool IsShutdownRequested()
    {
        lock (_sync)
        {
            return _shutdownRequested;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Removes the reservation only if it is still the one stored under key, since a close may have
    /// removed it or a newer one may have taken its place; Dispose runs either way.
    /// </summary>
    private void CompleteReservation(DashboardWindowKey key, DashboardReservation reservation)
    {
        lock (_sync)
        {
            if (_reservations.TryGetValue(key, out DashboardReservation? current) && ReferenceEquals(current, reservation))
            {
                _reservations.Remove(key);
            }
        }

        reservation.Dispose();
    }

    /// <summary>
    /// Pairs a pending creation task with the token source that cancels it; both a close and
    /// CompleteReservation may dispose it, and the Interlocked exchange lets only the first call
    /// dispose the source.
    /// </summary>
    private sealed class DashboardReservation : IDisposable
    {
        private int _disposed;
        public DashboardReservation(Task<WindowRegistration> task, CancellationTokenSource cancellation)
        {
            Task = task;
            Cancellation = cancellation;
        }
        public Task<WindowRegistration> Task { get; }
        public CancellationTokenSource Cancellation { get; }
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Cancellation.Dispose();
            }
        }
    }
    /// <summary>
    /// Identity matters: the maps and event handlers compare registrations with ReferenceEquals,
    /// _confirmedMonitorIds keys on the object itself, and Key is settable so swaps can re-key a
    /// window without creating a new one.
    /// </summary>
    private sealed class WindowRegistration
    {
        public WindowRegistration(DashboardWindowKey key, IDashboardWindowController controller)
        {
            Key = key;
            Controller = controller;
        }
        public DashboardWindowKey Key { get; set; }
        public IDashboardWindowController Controller { get; }
    }
}
