/*
 * Turns a popup request into a dashboard window request. It first claims the request, then rejects
 * it if shutdown has begun, and otherwise validates the URI into a dashboard request. Accepted
 * requests go to the window manager under a token that is cancelled by either the caller or
 * application shutdown. Every path traced here completes the deferral, and cancellation and
 * failures from the window manager are traced rather than propagated.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Lifecycle;

namespace AgentDashboard.Dashboards.Popups;

public sealed class AgentDashboardPopupBridge
{
    private readonly DashboardNavigationValidator _navigationValidator;
    private readonly IDashboardWindowManager _windowManager;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly IApplicationLifecycle _applicationLifecycle;

    public AgentDashboardPopupBridge(
        DashboardNavigationValidator navigationValidator,
        IDashboardWindowManager windowManager,
        IDashboardLifecycleDiagnostics diagnostics,
        IApplicationLifecycle applicationLifecycle)
    {
        _navigationValidator = navigationValidator;
        _windowManager = windowManager;
        _diagnostics = diagnostics;
        _applicationLifecycle = applicationLifecycle;
    }

    public async Task HandleAsync(
        DashboardNewWindowRequestedEventArgs args,
        CancellationToken cancellationToken = default)
    {
        // Set before the first await, so the value is already in place when the raising source
        // reads Handled right after the synchronous part of its handlers returns.
        args.Handled = true;
        _diagnostics.Trace("PopupReceived");

        if (_applicationLifecycle.IsShutdownRequested)
        {
            _diagnostics.Trace("PopupRejected:ShuttingDown");
            // This early exit is outside the try, so it must complete the deferral itself.
            args.CompleteDeferral();
            return;
        }

        // When the caller's token can never cancel, only the shutdown token is linked, and closing
        // the app still cancels the window work.
        var linkedCancellationTokenSource = cancellationToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _applicationLifecycle.ShutdownToken)
            : CancellationTokenSource.CreateLinkedTokenSource(_applicationLifecycle.ShutdownToken);

        try
        {
            var validationOutcome = _navigationValidator.TryParseTrustedDashboardRequest(
                args.UriString,
                out var request);
            if (validationOutcome != DashboardNavigationValidationOutcome.Allowed)
            {
                _diagnostics.Trace($"PopupRejected:{validationOutcome}");
                // Returning here still runs the finally block, which disposes the token source and
                // completes the deferral.
                return;
            }

            _diagnostics.Trace("PopupAccepted", request.DashboardId);
            _diagnostics.Trace("DashboardRequestForwarded", request.DashboardId);
            await _windowManager
                .ShowDashboardAsync(request, linkedCancellationTokenSource.Token);
            _diagnostics.Trace(
                "WindowManagerCompleted",
                request.DashboardId);
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation from either linked token, including shutdown during the await.
            _diagnostics.Trace("WindowManagerCancelled");
        }
        catch (Exception ex)
        {
            _diagnostics.Trace("WindowManagerFailed", null, null, ex);
        }
        finally
        {
            linkedCancellationTokenSource.Dispose();
            // Completing last keeps the popup deferred until the window manager has finished or
            // failed.
            args.CompleteDeferral();
        }
    }
}
