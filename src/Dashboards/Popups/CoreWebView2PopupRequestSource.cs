/*
 * Adapts WebView2's new-window event to the dashboard event type. It subscribes in its constructor
 * and unsubscribes once in Dispose. For each request it takes a deferral wrapped in the once-only
 * adapter, raises its own event, and then copies the handlers' Handled value back to WebView2.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Dashboards.Popups;

internal sealed class CoreWebView2PopupRequestSource :
    IAgentDashboardPopupRequestSource,
    IDisposable
{
    private readonly CoreWebView2 _coreWebView2;
    private bool _disposed;

    public CoreWebView2PopupRequestSource(CoreWebView2 coreWebView2)
    {
        _coreWebView2 = coreWebView2;
        // Subscribing here means the source is live as soon as it is constructed.
        _coreWebView2.NewWindowRequested += CoreWebView2OnNewWindowRequested;
    }

    public event EventHandler<DashboardNewWindowRequestedEventArgs>? NewWindowRequested;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _coreWebView2.NewWindowRequested -= CoreWebView2OnNewWindowRequested;
    }

    private void CoreWebView2OnNewWindowRequested(
        object? sender,
        CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Without a subscriber nobody would complete the deferral, so none is taken.
        if (NewWindowRequested is null)
        {
            return;
        }

        var dashboardArgs = new DashboardNewWindowRequestedEventArgs(
            args.Uri,
            new CoreWebView2DeferralAdapter(args.GetDeferral()));
        NewWindowRequested?.Invoke(this, dashboardArgs);
        // Read as soon as Invoke returns, so an async handler only affects this when it sets
        // Handled before its first await.
        args.Handled = dashboardArgs.Handled;
    }
}
