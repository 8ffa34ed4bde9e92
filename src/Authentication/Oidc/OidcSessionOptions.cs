/*
 * Builds the OIDC session options from application configuration. The connect URL is required and
 * is normalized to end with exactly one slash. That normalized URI serves as the authority and as
 * the base for resolving the redirect URI. Client id, scope, redirect and post-logout URIs fall
 * back to built-in defaults when their keys are absent.
 */
using Microsoft.Extensions.Configuration;

namespace AgentDashboard.Authentication.Oidc;

/// <summary>
/// OpenID Connect settings used by the starter authentication flow.
/// </summary>
/// <remarks>
/// The authority must point at the deployed ElribexConnect application.
/// </remarks>
/// <param name="Authority">ElribexConnect OIDC authority URI, ending with a single slash.</param>
/// <param name="ClientId">OIDC client identifier registered in ElribexConnect.</param>
/// <param name="Scope">Space-separated scope list requested from ElribexConnect.</param>
/// <param name="RedirectUri">Application callback URI that receives the authorization code.</param>
/// <param name="PostLogoutRedirectUri">Application callback URI used after logout.</param>
public sealed record OidcSessionOptions(
    Uri Authority,
    string ClientId,
    string Scope,
    string RedirectUri,
    string PostLogoutRedirectUri)
{
    /// <summary>
    /// Builds authentication options from the WPF application's configuration settings.
    /// </summary>
    /// <param name="configuration">
    /// Application configuration containing ElribexConnect and Oidc settings.
    /// </param>
    /// <returns>Normalized OIDC session options for the client flow.</returns>
    /// <exception cref="InvalidOperationException">Thrown when ElribexConnectUrl is missing.</exception>
    public static OidcSessionOptions FromConfiguration(IConfiguration configuration)
    {
        var connectUrl = configuration["ElribexConnectUrl"]
            ?? throw new InvalidOperationException("ElribexConnectUrl is not configured.");
        var configuredRedirectUri = configuration["Oidc:RedirectUri"]
            ?? "/auth/agent-dashboard/sign-in-complete";
        var callbackBaseUri = new Uri(connectUrl.TrimEnd('/') + "/");
        var redirectUri = Uri.TryCreate(configuredRedirectUri, UriKind.Absolute, out var absoluteUri)
            ? absoluteUri.ToString()
            : new Uri(callbackBaseUri, configuredRedirectUri.TrimStart('/')).ToString();

        // The authority is the normalized connect URL, the same URI the redirect was resolved
        // against.
        return new OidcSessionOptions(
            callbackBaseUri,
            configuration["Oidc:ClientId"] ?? "elribex-agent-dashboard",
            configuration["Oidc:Scope"] ?? "openid profile roles offline_access api.read api.write dataset.read",
            redirectUri,
            configuration["Oidc:PostLogoutRedirectUri"] ?? "elribex-agent-dashboard://oidc/logged-out");
    }
}
