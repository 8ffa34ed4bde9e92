/*
 * Supports swapping a window's WebView2: create a replacement, promote it, then dispose an
 * instance.
 */
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Dashboards.Windowing;

public interface IRecreatableDashboardWindowView
{
    WebView2 CreateReplacementWebView();
    WebView2 PromoteReplacementWebView(WebView2 replacement);
    void DisposeWebView(WebView2 webView);
}
