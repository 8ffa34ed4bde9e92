/*
 * Supplies a WebView2 environment asynchronously and exposes its user data folder.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.WebView;

public interface IWebViewEnvironmentProvider
{
    string UserDataFolder { get; }
    Task<CoreWebView2Environment> GetEnvironmentAsync();
}
