/*
 * Abstracts a WebView2 control for hosting dashboards. Callers initialize it with a
 * CoreWebView2Environment and then navigate it. It raises navigation, popup, download, permission
 * and process-failure events through dashboard-specific argument types, and Detach releases it.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Dashboards.Hosting;

public interface IDashboardWebViewAdapter
{
    event EventHandler<DashboardNavigationStartingEventArgs>? NavigationStarting;
    event EventHandler<DashboardNavigationCompletedEventArgs>? NavigationCompleted;
    event EventHandler<Popups.DashboardNewWindowRequestedEventArgs>? NewWindowRequested;
    event EventHandler<DashboardDownloadStartingEventArgs>? DownloadStarting;
    event EventHandler<DashboardPermissionRequestedEventArgs>? PermissionRequested;
    event EventHandler<DashboardWebViewProcessFailedEventArgs>? ProcessFailed;

    Uri Source { get; }
    Task EnsureInitializedAsync(CoreWebView2Environment environment);
    void Navigate(Uri uri);
    void Detach();
}
