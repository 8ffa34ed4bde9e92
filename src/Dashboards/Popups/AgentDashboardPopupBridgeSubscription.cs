/*
 * Connects the popup bridge to at most one request source at a time. Attach moves the subscription
 * from any earlier source to the new one, and Dispose unhooks it. Requests that still arrive after
 * disposal are claimed and their deferral completed without reaching the bridge.
 */
using AgentDashboard.Dashboards.Diagnostics;

namespace AgentDashboard.Dashboards.Popups;

public sealed class AgentDashboardPopupBridgeSubscription : IDisposable
{
    private readonly AgentDashboardPopupBridge _bridge;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private IAgentDashboardPopupRequestSource? _source;
    private bool _disposed;

    public AgentDashboardPopupBridgeSubscription(
        AgentDashboardPopupBridge bridge,
        IDashboardLifecycleDiagnostics diagnostics)
    {
        _bridge = bridge;
        _diagnostics = diagnostics;
    }

    public void Attach(IAgentDashboardPopupRequestSource source)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Re-attaching the same source returns early, so the handler is never subscribed twice and
        // never fires twice per request.
        if (ReferenceEquals(_source, source))
        {
            return;
        }

        DetachCurrentSource();
        _source = source;
        _source.NewWindowRequested += SourceOnNewWindowRequested;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag before detaching lets an event raised meanwhile take the disposed path.
        _disposed = true;
        DetachCurrentSource();
        _diagnostics.Trace("PopupHandlerDisposed");
    }

    private void DetachCurrentSource()
    {
        if (_source is null)
        {
            return;
        }

        _source.NewWindowRequested -= SourceOnNewWindowRequested;
        _source = null;
    }

    /// <summary>
    /// An event handler has to be async void; HandleAsync catches window-manager failures inside
    /// its own try block.
    /// </summary>
    private async void SourceOnNewWindowRequested(
        object? sender,
        DashboardNewWindowRequestedEventArgs args)
    {
        if (_disposed)
        {
            // The request is still claimed and its deferral released, so the browser is not left
            // waiting on it.
            args.Handled = true;
            args.CompleteDeferral();
            return;
        }

        // No token is passed, so only application shutdown can cancel the forwarded work.
        await _bridge.HandleAsync(args);
    }
}
