/*
 * Classifies a navigated URI for the authentication flow. A blank, non-absolute or other-origin
 * URI is NavigationNotReady. On the same origin, agent dashboard application routes are
 * AgentDashboardRuntimeReady. The OpenID Connect callback and identity-prefixed paths are
 * AwaitingWebAuthentication, and everything else is NavigationNotReady. The origin check uses
 * scheme, host and effective port of the service URL given at construction, and the path checks
 * ignore case and trailing slashes.
 */
namespace AgentDashboard.Authentication;

/// <summary>
/// Classifies navigation containment and authenticated agent dashboard readiness.
/// </summary>
public sealed class AuthenticationRuntimeReadinessClassifier : IAuthenticationRuntimeReadinessClassifier
{
    private const string MicrosoftOpenIdConnectCallbackPath = "/signin-oidc";

    /// <summary>
    /// Each prefix matches only as a whole segment: "/auth" and "/auth/login" match, but "/authors"
    /// does not.
    /// </summary>
    private static readonly string[] AuthenticationPathPrefixes =
    [
        "/identity",
        "/connect",
        "/auth"
    ];

    private readonly Uri _serviceUrl;

    public AuthenticationRuntimeReadinessClassifier( Uri serviceUrl )
    {
        _serviceUrl = serviceUrl;
    }

    public AuthenticationNavigationOutcome Classify( string uriString )
    {
        if ( string.IsNullOrWhiteSpace( uriString ) ||
             !Uri.TryCreate( uriString, UriKind.Absolute, out Uri? candidateUri ) ||
             !HasMatchingOrigin( candidateUri ) )
        {
            return AuthenticationNavigationOutcome.NavigationNotReady;
        }

        // Trimming lets "/agent-dashboards/app/" match the base route. The root path "/" trims to
        // empty, which is why it is restored below.
        string absolutePath = candidateUri.AbsolutePath.TrimEnd( '/' );

        if ( string.IsNullOrEmpty( absolutePath ) )
        {
            absolutePath = "/";
        }

        // The agent dashboard application is the post-login landing page: both its base
        // route and any specific agent dashboard route count as authenticated
        // runtime readiness.
        if ( absolutePath.Equals(
                "/agent-dashboards/app",
                StringComparison.OrdinalIgnoreCase ) )
        {
            return AuthenticationNavigationOutcome.AgentDashboardRuntimeReady;
        }

        const string agentDashboardByIdPathPrefix = "/agent-dashboards/app/id/";
        // NumberStyles.None accepts digits only, with no sign or whitespace.
        // "/agent-dashboards/app/id/42" is ready here. "/id/0" and "/id/-3" fail this check, and
        // the next check also rejects them because the remainder "id/0" contains a slash.
        if ( absolutePath.StartsWith( agentDashboardByIdPathPrefix, StringComparison.OrdinalIgnoreCase ) &&
             int.TryParse(
                 absolutePath[ agentDashboardByIdPathPrefix.Length.. ],
                 System.Globalization.NumberStyles.None,
                 System.Globalization.CultureInfo.InvariantCulture,
                 out int agentDashboardId ) &&
             agentDashboardId > 0 )
        {
            return AuthenticationNavigationOutcome.AgentDashboardRuntimeReady;
        }

        const string agentDashboardPathPrefix = "/agent-dashboards/app/";
        if ( absolutePath.StartsWith( agentDashboardPathPrefix, StringComparison.OrdinalIgnoreCase ) )
        {
            string agentDashboardRouteSegment = absolutePath[ agentDashboardPathPrefix.Length.. ];

            // The route must be exactly one non-blank segment. "/agent-dashboards/app/settings" is
            // ready, while "/agent-dashboards/app/a/b" falls through to NavigationNotReady.
            if ( !string.IsNullOrWhiteSpace( agentDashboardRouteSegment ) &&
                 !agentDashboardRouteSegment.Contains( '/' ) )
            {
                return AuthenticationNavigationOutcome.AgentDashboardRuntimeReady;
            }
        }

        // Microsoft Identity Web's OpenID Connect callback completes the login at
        // a non-root service path. It must not be treated as authentication being
        // restored while the callback response is still being processed.
        if ( absolutePath.Equals(
                MicrosoftOpenIdConnectCallbackPath,
                StringComparison.OrdinalIgnoreCase ) )
        {
            return AuthenticationNavigationOutcome.AwaitingWebAuthentication;
        }

        foreach ( string authenticationPathPrefix in AuthenticationPathPrefixes )
        {
            if ( absolutePath.Equals( authenticationPathPrefix, StringComparison.OrdinalIgnoreCase ) ||
                 absolutePath.StartsWith(
                     $"{authenticationPathPrefix}/",
                     StringComparison.OrdinalIgnoreCase ) )
            {
                return AuthenticationNavigationOutcome.AwaitingWebAuthentication;
            }
        }

        return AuthenticationNavigationOutcome.NavigationNotReady;
    }

    private bool HasMatchingOrigin( Uri candidate )
    {
        return string.Equals(
                   candidate.Scheme,
                   _serviceUrl.Scheme,
                   StringComparison.OrdinalIgnoreCase ) &&
               string.Equals(
                   candidate.Host,
                   _serviceUrl.Host,
                   StringComparison.OrdinalIgnoreCase ) &&
               GetEffectivePort( candidate ) == GetEffectivePort( _serviceUrl );
    }

    /// <summary>
    /// An explicit port is returned as is. A default port resolves to 443 for https and to 80 for
    /// any other scheme.
    /// </summary>
    private static int GetEffectivePort( Uri uri )
    {
        if ( !uri.IsDefaultPort )
        {
            return uri.Port;
        }

        if ( uri.Scheme.Equals( Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase ) )
        {
            return 443;
        }

        return 80;
    }
}
