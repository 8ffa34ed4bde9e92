/*
 * Results of checking a dashboard navigation: Allowed or one of five rejection reasons.
 */
namespace AgentDashboard.Dashboards.Navigation;

public enum DashboardNavigationValidationOutcome
{
    Allowed,
    Malformed,
    UntrustedOrigin,
    UnsupportedScheme,
    UserInfoNotAllowed,
    UnexpectedRoute
}
