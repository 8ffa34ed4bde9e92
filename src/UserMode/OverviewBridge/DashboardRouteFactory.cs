/*
 * Builds the service URI of a dashboard window's route: the service origin, the kind's route prefix
 * and the id, without a query.
 */
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.UserMode.OverviewBridge;

public sealed class DashboardRouteFactory : IDashboardRouteFactory
{
    private readonly Uri _serviceUrl;

    public DashboardRouteFactory(Uri serviceUrl)
    {
        _serviceUrl = serviceUrl;
    }

    public Uri Build(DashboardWindowKey key) =>
        new(_serviceUrl, DashboardNavigationValidator.GetRoute(new DashboardNavigationRequest(key.Kind, key.DashboardId)));
}
