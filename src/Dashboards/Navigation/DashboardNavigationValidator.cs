/*
 * Knows the dashboard routes of the configured service. BuildDashboardUri gives a request's route
 * for the current tenant; ValidateTopLevelNavigation allows only that dashboard's route and the
 * service's authentication routes; HasTrustedOrigin compares scheme, host and effective port with
 * the service; TryParseTrustedDashboardRequest reads a dashboard request back from a trusted route.
 */
using System.Globalization;
using AgentDashboard.Authentication;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.UserMode.OverviewBridge;

namespace AgentDashboard.Dashboards.Navigation;

public sealed class DashboardNavigationValidator
{
    private readonly Uri _serviceUrl;
    /// <summary>
    /// Invoked on each BuildDashboardUri call, so the tenant current at that moment is used.
    /// </summary>
    private readonly Func<string?> _currentTenant;
    private readonly AuthenticationRuntimeReadinessClassifier _classifier;

    public DashboardNavigationValidator(Uri serviceUrl, Func<string?> currentTenant)
    {
        _serviceUrl = serviceUrl;
        _currentTenant = currentTenant;
        _classifier = new AuthenticationRuntimeReadinessClassifier(serviceUrl);
    }

    public Uri BuildDashboardUri(DashboardNavigationRequest request)
    {
        var builder = new UriBuilder(new Uri(_serviceUrl, GetRoute(request)));
        var tenant = _currentTenant();
        if (!string.IsNullOrWhiteSpace(tenant))
        {
            // A blank or null tenant adds no query. Otherwise the query is replaced and the tenant
            // escaped; for example, "a b" gives "tenant=a%20b".
            builder.Query = "tenant=" + Uri.EscapeDataString(tenant);
        }

        return builder.Uri;
    }

    public NavigationPolicyDecision ValidateTopLevelNavigation(string? uriString, DashboardNavigationRequest request)
    {
        // Allowed only when the URI parses to the same kind and id as the request, compared by
        // value. A null URI is classified as an empty string.
        if (TryParseTrustedDashboardRequest(uriString, out var target) == DashboardNavigationValidationOutcome.Allowed &&
            target == request)
        {
            return NavigationPolicyDecision.Allow;
        }

        return _classifier.Classify(uriString ?? string.Empty) == AuthenticationNavigationOutcome.AwaitingWebAuthentication
            ? NavigationPolicyDecision.Allow
            : NavigationPolicyDecision.Deny;
    }

    public bool HasTrustedOrigin(string? uriString)
    {
        return Uri.TryCreate(uriString, UriKind.Absolute, out var uri) &&
            string.Equals(uri.Scheme, _serviceUrl.Scheme, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.Host, _serviceUrl.Host, StringComparison.OrdinalIgnoreCase) &&
            uri.Port == _serviceUrl.Port;
    }

    public DashboardNavigationValidationOutcome TryParseTrustedDashboardRequest(
        string? uriString,
        out DashboardNavigationRequest request)
    {
        // The checks run in order and the first failure is returned; request stays default unless
        // the outcome is Allowed.
        request = default;
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
        {
            return DashboardNavigationValidationOutcome.Malformed;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return DashboardNavigationValidationOutcome.UnsupportedScheme;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return DashboardNavigationValidationOutcome.UserInfoNotAllowed;
        }

        if (!HasTrustedOrigin(uriString))
        {
            return DashboardNavigationValidationOutcome.UntrustedOrigin;
        }

        // Trailing slashes are trimmed so ".../42/" parses like ".../42". The query is not part of
        // AbsolutePath.
        var path = uri.AbsolutePath.TrimEnd('/');
        foreach (var kind in new[] { DashboardKind.Agent, DashboardKind.Regular })
        {
            var prefix = GetRoutePrefix(kind);
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(path[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
                id > 0)
            {
                request = new DashboardNavigationRequest(kind, id);
                return DashboardNavigationValidationOutcome.Allowed;
            }
        }

        return DashboardNavigationValidationOutcome.UnexpectedRoute;
    }

    /// <summary>
    /// Invariant culture writes the id as plain digits, the form the parser reads back.
    /// </summary>
    internal static string GetRoute(DashboardNavigationRequest request) =>
        GetRoutePrefix(request.Kind) + request.DashboardId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Any kind other than Agent maps to the regular prefix.
    /// </summary>
    private static string GetRoutePrefix(DashboardKind kind) => kind == DashboardKind.Agent
        ? DashboardOverviewBridgeContract.AgentDashboardRoutePrefix
        : DashboardOverviewBridgeContract.RegularDashboardRoutePrefix;
}
