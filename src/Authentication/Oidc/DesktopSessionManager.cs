/*
 * Makes the configured service's pages load as the signed-in user: every request that an attached
 * WebView2 sends to the service's origin gets the current access token as a Bearer Authorization
 * header. When no token can be had any more, the session is signed out and SignedOut is raised.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Authentication.Oidc;

public sealed class DesktopSessionManager
{
    private readonly IOidcSessionManager _sessionManager;
    private readonly Uri _serviceUrl;
    /// <summary>
    /// The cores that already carry the handler; a second attach of the same WebView2 adds none.
    /// </summary>
    private readonly ConditionalWeakTable<CoreWebView2, object> _attached = new();

    public DesktopSessionManager(IOidcSessionManager sessionManager, IConfiguration configuration)
    {
        _sessionManager = sessionManager;
        _serviceUrl = new Uri(configuration["ElribexConnectUrl"]!);
    }

    public event EventHandler? SignedOut;

    /// <summary>
    /// Both callers attach a WebView2 whose CoreWebView2 they have already initialized.
    /// </summary>
    public Task AttachAsync(WebView2 webView, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var coreWebView2 = webView.CoreWebView2;
        if (_attached.TryAdd(coreWebView2, this))
        {
            coreWebView2.AddWebResourceRequestedFilter(
                _serviceUrl.GetLeftPart(UriPartial.Authority) + "/*",
                CoreWebView2WebResourceContext.All);
            coreWebView2.WebResourceRequested += OnWebResourceRequested;
        }

        return Task.CompletedTask;
    }

    private async void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.GetLeftPart(UriPartial.Authority), _serviceUrl.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        using var deferral = args.GetDeferral();
        try
        {
            var accessToken = await _sessionManager.GetAccessTokenAsync();
            args.Request.Headers.SetHeader("Authorization", "Bearer " + accessToken);
        }
        catch (Exception)
        {
            await _sessionManager.SignOutAsync();
            SignedOut?.Invoke(this, EventArgs.Empty);
        }
    }
}
