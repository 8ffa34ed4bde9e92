/*
 * States an authentication manager reports, from initializing through ready, cancelled or failed.
 */
namespace AgentDashboard.Authentication;

public enum AuthenticationRuntimeState
{
    Initializing,
    SignedOut,
    AwaitingWebAuthentication,
    AgentDashboardRuntimeReady,
    NavigationNotReady,
    NavigationCancelled,
    Failed,
}
