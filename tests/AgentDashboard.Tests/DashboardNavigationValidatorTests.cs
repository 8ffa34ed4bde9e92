/*
 * Tests of the navigation validator's rules: the route built for a request, which top-level
 * navigations a dashboard may make, and how a URI is read back as a trusted dashboard request.
 */
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Windowing;

namespace AgentDashboard.Tests;

public sealed class DashboardNavigationValidatorTests
{
    /// <summary>
    /// The tenant function returns a value with a space, so built routes show it percent-encoded as
    /// t%201.
    /// </summary>
    private readonly DashboardNavigationValidator _validator = new(new Uri("https://svc.test"), () => "t 1");

    [Fact]
    public void ADashboardMayNavigateOnlyToItsOwnRouteAndTheServicesAuthenticationRoutes()
    {
        var agent = new DashboardNavigationRequest(DashboardKind.Agent, 3);
        // An agent route is the app path with the id, plus the encoded tenant query.
        Uri route = _validator.BuildDashboardUri(agent);

        Assert.Equal("https://svc.test/agent-dashboards/app/id/3?tenant=t%201", route.AbsoluteUri);
        // Allowed: the agent's own route and the service's authorize and sign-in callback routes.
        Assert.All(
            [route.AbsoluteUri, "https://svc.test/connect/authorize?client_id=x", "https://svc.test/signin-oidc"],
            uri => Assert.Equal(NavigationPolicyDecision.Allow, _validator.ValidateTopLevelNavigation(uri, agent)));
        // Denied: a regular route with the same id, another agent id, the app route with no id,
        // authorize on another host, about:blank and null.
        Assert.All(
            ["https://svc.test/dashboards/3", "https://svc.test/agent-dashboards/app/id/4", "https://svc.test/agent-dashboards/app",
                "https://idp.test/connect/authorize", "about:blank", null],
            uri => Assert.Equal(NavigationPolicyDecision.Deny, _validator.ValidateTopLevelNavigation(uri, agent)));
    }

    [Theory]
    [InlineData("https://svc.test/dashboards/7", "Allowed", "Regular", 7)]
    [InlineData("https://SVC.test:443/agent-dashboards/app/id/3/?tenant=t1", "Allowed", "Agent", 3)]
    [InlineData("not a uri", "Malformed")]
    [InlineData("ftp://svc.test/dashboards/7", "UnsupportedScheme")]
    [InlineData("https://user@svc.test/dashboards/7", "UserInfoNotAllowed")]
    [InlineData("https://svc.test:8443/dashboards/7", "UntrustedOrigin")]
    [InlineData("http://svc.test/dashboards/7", "UntrustedOrigin")]
    [InlineData("https://svc.test.other.test/dashboards/7", "UntrustedOrigin")]
    [InlineData("https://svc.test/dashboards/0", "UnexpectedRoute")]
    [InlineData("https://svc.test/dashboards/+7", "UnexpectedRoute")]
    [InlineData("https://svc.test/dashboards/7/edit", "UnexpectedRoute")]
    [InlineData("https://svc.test/agent-dashboards/app", "UnexpectedRoute")]
    public void ReadsOnlyDashboardRoutesOfTheServiceAsRequests(
        string uri, string expected, string? kind = null, int id = 0)
    {
        // Names rather than enum values: the test runner cannot list theory rows of this project's enums.
        Assert.Equal(expected, _validator.TryParseTrustedDashboardRequest(uri, out DashboardNavigationRequest request).ToString());
        // Only allowed rows carry a kind, and then the parsed request must equal that kind and id.
        if (kind is not null)
        {
            Assert.Equal(new DashboardNavigationRequest(Enum.Parse<DashboardKind>(kind), id), request);
        }
    }
}
