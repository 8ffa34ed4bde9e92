/*
 * Decides whether a URI is the service's overview page: same scheme, host and port as the service,
 * no user info, the overview route (a trailing slash allowed) and, once the tenant is known, a tenant
 * query value equal to it.
 */
using System.Web;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardOverviewReadinessPolicy
{
    private readonly Uri _serviceUrl;
    private readonly Func<string?> _currentTenant;

    public DashboardOverviewReadinessPolicy(Uri serviceUrl, Func<string?> currentTenant)
    {
        _serviceUrl = serviceUrl;
        _currentTenant = currentTenant;
    }

    public bool IsTrustedOverviewRoute(string? uriString)
    {
        // Uri.Port gives the scheme's default port when none is written, so it is the effective port.
        if (!Uri.TryCreate(uriString, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.Equals(uri.Scheme, _serviceUrl.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, _serviceUrl.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _serviceUrl.Port ||
            !(string.Equals(uri.AbsolutePath, DashboardOverviewBridgeContract.OverviewRoute, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.AbsolutePath, DashboardOverviewBridgeContract.OverviewRoute + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var tenant = _currentTenant();
        return string.IsNullOrWhiteSpace(tenant) ||
            string.Equals(HttpUtility.ParseQueryString(uri.Query)["tenant"], tenant, StringComparison.OrdinalIgnoreCase);
    }
}
