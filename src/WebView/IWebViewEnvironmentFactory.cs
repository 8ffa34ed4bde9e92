/*
 * Creates a WebView2 environment from a browser folder, a user data folder and options.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.WebView;

public interface IWebViewEnvironmentFactory
{
    Task<CoreWebView2Environment> CreateAsync(
        string browserExecutableFolder,
        string userDataFolder,
        CoreWebView2EnvironmentOptions options);
}
