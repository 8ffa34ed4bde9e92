/*
 * Implements the OIDC client's browser step: it starts waiting on the callback coordinator, then
 * opens the authorize URL through the shell's default handler. Cancellation requested by the
 * caller is reported as a user cancel, and any other cancellation is reported as a timeout. The
 * returned query and fragment are moved onto the configured redirect URI.
 */
using System.Diagnostics;
using Duende.IdentityModel.OidcClient.Browser;

namespace AgentDashboard.Authentication.Oidc;

public sealed class SystemOidcBrowser : IBrowser
{
    private OidcCallbackCoordinator _callbackCoordinator;

    public SystemOidcBrowser(OidcCallbackCoordinator callbackCoordinator)
    {
        _callbackCoordinator = callbackCoordinator;
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        var callback = _callbackCoordinator.WaitForCallbackAsync(options.Timeout, cancellationToken);
        Process.Start(new ProcessStartInfo(options.StartUrl) { UseShellExecute = true });

        try
        {
            var response = await callback;
            return new BrowserResult { ResultType = BrowserResultType.Success, Response = TranslateCallback(response, options.EndUrl) };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new BrowserResult { ResultType = BrowserResultType.Timeout };
        }
        catch (OperationCanceledException)
        {
            return new BrowserResult { ResultType = BrowserResultType.UserCancel };
        }
    }

    /// <summary>
    /// Keeps only the callback's query and fragment and places them on redirectUri; for example, a
    /// callback with ?code=x&amp;state=y yields redirectUri with query code=x&amp;state=y, and the
    /// callback's own scheme and host are discarded.
    /// </summary>
    private static string TranslateCallback(string callback, string redirectUri)
    {
        var returned = new Uri(callback);
        return new UriBuilder(redirectUri)
        {
            Query = returned.Query.TrimStart('?'),
            Fragment = returned.Fragment.TrimStart('#')
        }.Uri.AbsoluteUri;
    }
}
