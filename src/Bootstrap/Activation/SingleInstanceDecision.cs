/*
 * Forwards only when this process is not the first instance.
 */
namespace AgentDashboard.Bootstrap.Activation;

public static class SingleInstanceDecision
{
    public static bool ShouldForwardToExistingInstance(bool isNewInstance) => !isNewInstance;
}
