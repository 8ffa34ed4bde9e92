/*
 * The two results ValidateTopLevelNavigation gives for a top-level navigation: Allow or Deny.
 */
namespace AgentDashboard.Dashboards.Navigation;

public enum NavigationPolicyDecision
{
    Allow,
    Deny
}
