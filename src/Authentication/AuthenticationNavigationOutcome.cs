/*
 * The three outcomes a readiness classifier can assign to a navigated URI.
 */
namespace AgentDashboard.Authentication;

public enum AuthenticationNavigationOutcome
{
    AwaitingWebAuthentication,
    AgentDashboardRuntimeReady,
    NavigationNotReady,
}
