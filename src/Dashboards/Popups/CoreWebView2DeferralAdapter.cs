/*
 * Wraps a WebView2 deferral so that it completes at most once, even if several code paths or
 * threads call Complete.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Dashboards.Popups;

internal sealed class CoreWebView2DeferralAdapter : IDashboardDeferral
{
    private readonly CoreWebView2Deferral _deferral;
    private int _completed;

    public CoreWebView2DeferralAdapter(CoreWebView2Deferral deferral)
    {
        _deferral = deferral;
    }

    public void Complete()
    {
        // The first caller swaps 0 for 1 and completes; every later caller sees 1 and returns.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;
        }

        _deferral.Complete();
    }
}
