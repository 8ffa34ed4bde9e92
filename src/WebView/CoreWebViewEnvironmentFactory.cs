/*
 * Passes straight through to CoreWebView2Environment.CreateAsync, letting the shared provider
 * depend on an interface instead of the static WebView2 call.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.WebView;

public sealed class CoreWebViewEnvironmentFactory : IWebViewEnvironmentFactory
{
    public Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder,
        string userDataFolder,
        CoreWebView2EnvironmentOptions? options)
    {
        return CoreWebView2Environment.CreateAsync(
            browserExecutableFolder,
            userDataFolder,
            options);
    }
}
