/*
 * Hands out one WebView2 environment for the whole app: the first call starts creation through the
 * factory, and every later call gets the same cached task.
 */
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.WebView;

public sealed class SharedWebViewEnvironmentProvider : IWebViewEnvironmentProvider
{
    private readonly IWebViewEnvironmentFactory _factory;
    private Task<CoreWebView2Environment>? _environmentTask;
    private readonly object _syncRoot = new();

    public SharedWebViewEnvironmentProvider(IWebViewEnvironmentFactory factory)
    {
        _factory = factory;
    }

    public string UserDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elribex", "AgentDashboard", "WebView2");

    public Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // The lock stops two first callers from each starting an environment.
        lock (_syncRoot)
        {
            _environmentTask ??= _factory.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: UserDataFolder,
                options: null);
            return _environmentTask;
        }
    }
}
