/*
 * Hosts one dashboard in a WebView through an adapter. Initialization runs once and is shared by
 * all callers, and after it the host subscribes to the adapter's events and applies policy to
 * them. ShowDashboardAsync records the request and starts navigation. NavigationStarting checks
 * every top-level navigation against that request, and NavigationCompleted sets the state and
 * completes the task that WaitUntilReadyAsync awaits. Popups are suppressed except trusted
 * download URIs, downloads go through a save dialog and are tracked until they finish, permissions
 * are denied, and load or process failures are raised through FailureOccurred with the current
 * correlation id.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Popups;
using AgentDashboard.Diagnostics;
using AgentDashboard.WebView;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardHost : IDashboardHost, IDisposable
{
    private readonly IWebViewEnvironmentProvider _environmentProvider;
    private readonly IDashboardWebViewAdapter _webViewAdapter;
    private readonly DashboardNavigationValidator _navigationValidator;
    private readonly DashboardDownloadValidator _downloadValidator;
    private readonly ISaveFileDialogService _saveFileDialog;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    /// <summary>
    /// Cancelled by Dispose, which stops the shared initialization and any open save dialog and
    /// ends InitializeAsync waits.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellationTokenSource = new();
    /// <summary>
    /// Guards only the creation of _initializationTask, so concurrent InitializeAsync calls share
    /// one InitializeCoreAsync run.
    /// </summary>
    private readonly object _initializationSync = new();
    /// <summary>
    /// Holds downloads that were accepted and have not finished; an entry leaves when its state
    /// moves off InProgress, and Dispose disposes any that remain.
    /// </summary>
    private readonly HashSet<IDashboardDownloadOperation> _downloads = new();

    private DashboardHostState _state;
    /// <summary>
    /// Cached for the host's lifetime, so every later InitializeAsync awaits the same task, even a
    /// faulted or cancelled one.
    /// </summary>
    private Task? _initializationTask;
    /// <summary>
    /// Replaced on each new navigation request; NavigationCompleted sets its result to the success
    /// flag that WaitUntilReadyAsync reads.
    /// </summary>
    private TaskCompletionSource<bool>? _navigationCompletion;
    /// <summary>
    /// The last navigation NavigationStarting allowed for the current request; cleared on each new
    /// request, so a completion of a superseded navigation is ignored.
    /// </summary>
    private ulong? _navigationId;
    private bool _disposed;
    /// <summary>
    /// Used by every trace call; each public entry point may replace it, and later events keep the
    /// last value.
    /// </summary>
    private string? _currentCorrelationId;

    public DashboardHost(
        IWebViewEnvironmentProvider environmentProvider,
        IDashboardWebViewAdapter webViewAdapter,
        DashboardNavigationValidator navigationValidator,
        IDashboardLifecycleDiagnostics? diagnostics = null,
        ISaveFileDialogService? saveFileDialog = null)
    {
        _environmentProvider = environmentProvider;
        _webViewAdapter = webViewAdapter;
        _navigationValidator = navigationValidator;
        // Built over the same navigation validator instance that is passed in.
        _downloadValidator = new DashboardDownloadValidator(navigationValidator);
        // With these defaults the host runs without injected services, and the null diagnostics
        // instance means Trace calls need no null checks.
        _saveFileDialog = saveFileDialog ?? new WpfSaveFileDialogService();
        _diagnostics = diagnostics ?? NullDashboardLifecycleDiagnostics.Instance;
    }

    public event EventHandler<DashboardHostFailureEventArgs>? FailureOccurred;

    public DashboardHostState State => _state;

    public DashboardNavigationRequest? CurrentRequest { get; private set; }

    public async Task InitializeAsync(
        string? correlationId = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // The id is chosen in this order: the explicit id, then the one already in use, then a new
        // one. For example, a first call with null creates an id, and a later call with null keeps
        // it.
        _currentCorrelationId = correlationId ?? _currentCorrelationId ?? _diagnostics.CreateCorrelationId();
        Task initializationTask;

        // While the lock is held, InitializeCoreAsync runs synchronously up to its first await, so
        // it sets Initializing and requests the environment before the lock is released.
        lock (_initializationSync)
        {
            if (_initializationTask is null)
            {
                _initializationTask = InitializeCoreAsync();
            }

            initializationTask = _initializationTask;
        }

        using CancellationTokenSource linkedCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetimeCancellationTokenSource.Token);

        // The linked token only ends this caller's wait. The shared initialization keeps running
        // unless Dispose cancels the lifetime token.
        await initializationTask.WaitAsync(linkedCancellationTokenSource.Token);
    }

    public async Task ShowDashboardAsync(
        DashboardNavigationRequest request,
        string? correlationId = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        _currentCorrelationId = correlationId ?? _currentCorrelationId ?? _diagnostics.CreateCorrelationId();
        // Passing the resolved id keeps InitializeAsync from choosing a different one.
        await InitializeAsync(_currentCorrelationId, cancellationToken);
        // The caller may have cancelled, or the host may have been disposed, during the await, so
        // both are checked again before any state changes.
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        // Skips a repeat of a request that is already shown and loaded; the same request in the
        // Loading or Failed state navigates again.
        if (CurrentRequest == request && _state == DashboardHostState.Ready)
        {
            return;
        }

        // CurrentRequest must be set before Navigate, because NavigationStarting validates the URI
        // against it and cancels every navigation while it is null.
        CurrentRequest = request;
        _navigationId = null;
        _state = DashboardHostState.Loading;
        // RunContinuationsAsynchronously stops waiter continuations from running inline inside the
        // NavigationCompleted handler.
        _navigationCompletion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _diagnostics.Trace(
            "NavigationRequested",
            request.DashboardId,
            _currentCorrelationId,
            exception: null);

        Uri dashboardUri = _navigationValidator.BuildDashboardUri(request);
        // Returns as soon as navigation starts; callers await WaitUntilReadyAsync to learn the
        // outcome.
        _webViewAdapter.Navigate(dashboardUri);
    }

    public async Task WaitUntilReadyAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (_state == DashboardHostState.Ready)
        {
            return;
        }

        TaskCompletionSource<bool>? navigationCompletion = _navigationCompletion;
        if (navigationCompletion is null)
        {
            throw new InvalidOperationException("Dashboard navigation has not been requested.");
        }

        // The token only abandons the wait. A false result means the last requested navigation did
        // not succeed.
        bool isReady = await navigationCompletion.Task.WaitAsync(cancellationToken);
        if (!isReady)
        {
            throw new InvalidOperationException("Dashboard navigation did not complete successfully.");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that handlers ignore or reject adapter events arriving during
        // teardown.
        _disposed = true;
        // Cancelling first ends a pending initialization and closes any open save dialog through
        // its token.
        _lifetimeCancellationTokenSource.Cancel();
        DetachEventHandlers();
        _webViewAdapter.Detach();

        // ToArray takes a snapshot, so the set can change during the loop without breaking
        // enumeration.
        foreach (IDashboardDownloadOperation download in _downloads.ToArray())
        {
            download.Dispose();
        }

        _downloads.Clear();
        _state = DashboardHostState.Disposed;
        _diagnostics.Trace(
            eventName: "HostDisposed",
            dashboardId: CurrentRequest?.DashboardId,
            correlationId: _currentCorrelationId,
            exception: null);
        // Disposed last, because the steps above still use its token.
        _lifetimeCancellationTokenSource.Dispose();
    }

    private async Task InitializeCoreAsync()
    {
        _state = DashboardHostState.Initializing;
        // Read before the first await: Dispose may dispose the source while the environment is
        // awaited, and its token still reports the cancellation.
        CancellationToken lifetimeToken = _lifetimeCancellationTokenSource.Token;

        try
        {
            _diagnostics.Trace(
                "EnvironmentRequested",
                CurrentRequest?.DashboardId,
                _currentCorrelationId,
                exception: null);

            // ConfigureAwait(true) resumes on the captured context, so the adapter and its
            // subscriptions are used from the thread that started initialization.
            var environment = await _environmentProvider.GetEnvironmentAsync().ConfigureAwait(true);
            // Dispose may run while the environment is awaited, so the host stops here before
            // touching the adapter.
            lifetimeToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            await _webViewAdapter.EnsureInitializedAsync(environment).ConfigureAwait(true);
            lifetimeToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Handlers are attached only after both steps succeed, so no policy event reaches the
            // host before then.
            AttachEventHandlers();

            _diagnostics.Trace(
                "WebViewInitializationCompleted",
                CurrentRequest?.DashboardId,
                _currentCorrelationId,
                exception: null);
        }
        catch (OperationCanceledException)
        {
            // Cancelled initialization marks the host Disposed and is rethrown to every caller
            // awaiting the shared task.
            _state = DashboardHostState.Disposed;
            _diagnostics.Trace(
                "InitializationCancelled",
                CurrentRequest?.DashboardId,
                _currentCorrelationId,
                exception: null);
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure marks the host Failed and is rethrown to all callers of the cached
            // task.
            _state = DashboardHostState.Failed;
            _diagnostics.Trace(
                "InitializationFailed",
                CurrentRequest?.DashboardId,
                _currentCorrelationId,
                exception);
            throw;
        }
    }

    private void AttachEventHandlers()
    {
        _webViewAdapter.NavigationStarting += WebViewAdapterOnNavigationStarting;
        _webViewAdapter.NavigationCompleted += WebViewAdapterOnNavigationCompleted;
        _webViewAdapter.NewWindowRequested += WebViewAdapterOnNewWindowRequested;
        _webViewAdapter.DownloadStarting += WebViewAdapterOnDownloadStarting;
        _webViewAdapter.PermissionRequested += WebViewAdapterOnPermissionRequested;
        _webViewAdapter.ProcessFailed += WebViewAdapterOnProcessFailed;
    }

    /// <summary>
    /// Dispose calls this whether or not AttachEventHandlers ran.
    /// </summary>
    private void DetachEventHandlers()
    {
        _webViewAdapter.NavigationStarting -= WebViewAdapterOnNavigationStarting;
        _webViewAdapter.NavigationCompleted -= WebViewAdapterOnNavigationCompleted;
        _webViewAdapter.NewWindowRequested -= WebViewAdapterOnNewWindowRequested;
        _webViewAdapter.DownloadStarting -= WebViewAdapterOnDownloadStarting;
        _webViewAdapter.PermissionRequested -= WebViewAdapterOnPermissionRequested;
        _webViewAdapter.ProcessFailed -= WebViewAdapterOnProcessFailed;
    }

    private void WebViewAdapterOnNavigationStarting(object? sender, DashboardNavigationStartingEventArgs args)
    {
        // Cancels unless the host is live, a request exists, and the validator returns Allow; any
        // other decision blocks the navigation.
        args.Cancel = _disposed
            || CurrentRequest is null
            || _navigationValidator.ValidateTopLevelNavigation(args.UriString, CurrentRequest.Value)
                != NavigationPolicyDecision.Allow;

        if (args.Cancel)
        {
            _diagnostics.Trace(
                eventName: "NavigationRejected",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }
        else
        {
            _navigationId = args.NavigationId;
        }
    }

    private void WebViewAdapterOnNavigationCompleted(object? sender, DashboardNavigationCompletedEventArgs args)
    {
        if (_disposed || args.NavigationId != _navigationId)
        {
            return;
        }

        // Each completion of an allowed navigation overwrites the state, so a later failed
        // navigation turns Ready into Failed.
        _state = args.IsSuccess ? DashboardHostState.Ready : DashboardHostState.Failed;
        // TrySetResult lets only the first completion for a request decide the result.
        _navigationCompletion?.TrySetResult(args.IsSuccess);
        _diagnostics.Trace(
            eventName: args.IsSuccess ? "NavigationCompleted" : "NavigationFailed",
            dashboardId: CurrentRequest?.DashboardId,
            correlationId: _currentCorrelationId,
            exception: null);

        // Failures flagged as cancelled are traced but not raised to the user.
        if (!args.IsSuccess && !args.IsCancelled)
        {
            RaiseFailure(AppErrorCatalog.DashboardLoadFailure(
                "NavigationCompleted",
                CurrentRequest?.DashboardId,
                _currentCorrelationId ?? _diagnostics.CreateCorrelationId()));
        }
    }

    private void WebViewAdapterOnNewWindowRequested(
        object? sender,
        DashboardNewWindowRequestedEventArgs args)
    {
        // The request is marked handled on every path. Only a trusted download URI is sent to the
        // existing WebView, and all other popups are dropped; a trusted dashboard route is not a
        // download, and an agent window's popup bridge opens it as a dashboard.
        args.Handled = true;

        if (!_disposed && _downloadValidator.IsTrustedDownloadUri(args.UriString)
            && _navigationValidator.TryParseTrustedDashboardRequest(args.UriString, out _) != DashboardNavigationValidationOutcome.Allowed)
        {
            args.UseExistingWebView = true;
            _diagnostics.Trace(
                eventName: "TrustedDownloadPopupRouted",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }
        else
        {
            _diagnostics.Trace(
                eventName: "PopupRejected",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }

        args.CompleteDeferral();
    }

    /// <summary>
    /// This is async void because it is an event handler; the catch blocks take every exception, so
    /// none escape.
    /// </summary>
    private async void WebViewAdapterOnDownloadStarting(
        object? sender,
        DashboardDownloadStartingEventArgs args)
    {
        args.Handled = true;
        // The deferral keeps the download undecided across the dialog await, and finally completes
        // it on every path.
        IDashboardDeferral? deferral = args.Deferral;

        try
        {
            // The trust check is made here independently of the popup routing.
            if (_disposed || !_downloadValidator.IsTrustedDownloadUri(args.UriString))
            {
                args.Cancel = true;
                _diagnostics.Trace(
                    eventName: "DownloadRejected",
                    dashboardId: CurrentRequest?.DashboardId,
                    correlationId: _currentCorrelationId,
                    exception: null);
                return;
            }

            // Tracking starts before the dialog, so Dispose can release the operation while the
            // user is still choosing a path.
            TrackDownload(args.Operation);

            string safeFileName = GetSafeFileName(args.SuggestedFileName, args.UriString, args.MimeType);
            string extension = System.IO.Path.GetExtension(safeFileName);
            // The lifetime token lets Dispose close the dialog, which surfaces as
            // OperationCanceledException and cancels the download.
            string? selectedPath = await _saveFileDialog.ShowAsync(
                    safeFileName,
                    extension,
                    _lifetimeCancellationTokenSource.Token)
                .ConfigureAwait(true);

            // Disposal during the dialog also cancels, but only a blank path is logged as a user
            // cancellation.
            if (_disposed || string.IsNullOrWhiteSpace(selectedPath))
            {
                args.Cancel = true;
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    _diagnostics.Trace(
                        eventName: "DownloadCancelledByUser",
                        dashboardId: CurrentRequest?.DashboardId,
                        correlationId: _currentCorrelationId,
                        exception: null);
                }

                return;
            }

            // GetFullPath turns the chosen path into an absolute path before it is handed to the
            // browser.
            args.ResultFilePath = System.IO.Path.GetFullPath(selectedPath);
            _diagnostics.Trace(
                eventName: "DownloadAccepted",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }
        catch (OperationCanceledException)
        {
            args.Cancel = true;
            _diagnostics.Trace(
                eventName: "DownloadCancelled",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }
        catch (Exception exception)
        {
            // Any other exception cancels the download instead of leaving it without a target
            // path.
            args.Cancel = true;
            _diagnostics.Trace(
                eventName: "DownloadFailed",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: exception);
        }
        finally
        {
            deferral?.Complete();
        }
    }

    /// <summary>
    /// Reduces a suggestion that may be a Content-Disposition-style value to a bare file name. For
    /// example, attachment; filename="a/report.pdf"; size=5 loses the prefix and "; size=5", has
    /// its quotes trimmed, and becomes report.pdf.
    /// </summary>
    private static string GetSafeFileName(string? suggested, string uriString, string mimeType)
    {
        string candidate = suggested ?? string.Empty;

        int filenameIndex = candidate.IndexOf(
            "filename=",
            StringComparison.OrdinalIgnoreCase);
        if (filenameIndex >= 0)
        {
            candidate = candidate[(filenameIndex + "filename=".Length)..].Trim();
        }

        int parameterIndex = candidate.IndexOf(';');
        if (parameterIndex >= 0)
        {
            candidate = candidate[..parameterIndex];
        }

        // GetFileName keeps only the last path segment.
        candidate = System.IO.Path.GetFileName(candidate.Trim('"', '\'', ' '));

        // Example: with no suggestion, a URI path of /files/summary and text/csv give summary here
        // and then summary.csv below.
        if (string.IsNullOrWhiteSpace(candidate) &&
            Uri.TryCreate(uriString, UriKind.Absolute, out Uri? uri))
        {
            candidate = System.IO.Path.GetFileName(uri.LocalPath);
        }

        // An unlisted MIME type appends nothing, so the name may stay without an extension.
        if (string.IsNullOrWhiteSpace(System.IO.Path.GetExtension(candidate)))
        {
            candidate += GetExtensionForMimeType(mimeType);
        }

        // Only an entirely blank result becomes "download".
        return string.IsNullOrWhiteSpace(candidate) ? "download" : candidate;
    }

    private static string GetExtensionForMimeType(string? mimeType)
    {
        // Matches the whole MIME string case-insensitively; null or unlisted types give an empty
        // string.
        return mimeType?.ToLowerInvariant() switch
        {
            "application/pdf" => ".pdf",
            "application/zip" => ".zip",
            "application/json" => ".json",
            "text/csv" => ".csv",
            "text/plain" => ".txt",
            "application/msword" => ".doc",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
            "application/vnd.ms-excel" => ".xls",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" => ".xlsx",
            "application/vnd.ms-powerpoint" => ".ppt",
            "application/vnd.openxmlformats-officedocument.presentationml.presentation" => ".pptx",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            _ => string.Empty,
        };
    }

    private void TrackDownload(IDashboardDownloadOperation? operation)
    {
        if (operation is null)
        {
            return;
        }

        // Adding an operation that is already in the HashSet does nothing.
        _downloads.Add(operation);
        operation.StateChanged += DownloadOperationOnStateChanged;
    }

    private void DownloadOperationOnStateChanged(object? sender, EventArgs e)
    {
        if (sender is not IDashboardDownloadOperation operation)
        {
            return;
        }

        // The URI and result path are embedded in the event name itself.
        if (operation.State == DashboardDownloadState.Completed)
        {
            _diagnostics.Trace(
                eventName: $"DownloadCompleted:{operation.Uri}:{operation.ResultFilePath}",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }
        else if (operation.State == DashboardDownloadState.Interrupted)
        {
            _diagnostics.Trace(
                eventName: $"DownloadInterrupted:{operation.InterruptReason}:{operation.Uri}:{operation.ResultFilePath}",
                dashboardId: CurrentRequest?.DashboardId,
                correlationId: _currentCorrelationId,
                exception: null);
        }

        // Any state other than InProgress counts as final, so the host unsubscribes, forgets the
        // operation and disposes it.
        if (operation.State != DashboardDownloadState.InProgress)
        {
            operation.StateChanged -= DownloadOperationOnStateChanged;
            _downloads.Remove(operation);
            operation.Dispose();
        }
    }

    private void WebViewAdapterOnPermissionRequested(
        object? sender,
        DashboardPermissionRequestedEventArgs args)
    {
        // Every permission request is denied, whatever its kind.
        args.Deny = true;
        _diagnostics.Trace(
            eventName: "PermissionDenied",
            dashboardId: CurrentRequest?.DashboardId,
            correlationId: _currentCorrelationId,
            exception: null);
    }

    private void WebViewAdapterOnProcessFailed(
        object? sender,
        DashboardWebViewProcessFailedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        _state = DashboardHostState.Failed;
        _diagnostics.Trace(
            eventName: "WebViewProcessFailed",
            dashboardId: CurrentRequest?.DashboardId,
            correlationId: _currentCorrelationId,
            exception: null);

        // If no correlation id was ever set, a new one is created just for this report.
        RaiseFailure(AppErrorCatalog.DashboardLoadFailure(
            "WebViewProcessFailed",
            CurrentRequest?.DashboardId,
            _currentCorrelationId ?? _diagnostics.CreateCorrelationId()));
    }

    private void RaiseFailure(AppDiagnosticEvent diagnosticEvent)
    {
        // The user message is built from the event's correlation id, so what the user sees matches
        // the logged event.
        FailureOccurred?.Invoke(this, new DashboardHostFailureEventArgs
        {
            DiagnosticEvent = diagnosticEvent,
            UserMessage = AppErrorCatalog.DashboardLoadFailureMessage(diagnosticEvent.CorrelationId),
        });
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
