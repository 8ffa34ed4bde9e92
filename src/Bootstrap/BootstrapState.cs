/*
 * Stages of application startup, from not started through startup ready, plus failure.
 */
namespace AgentDashboard.Bootstrap;

public enum BootstrapState
{
    NotStarted,
    Initializing,
    ConfigurationReady,
    ServicesReady,
    StartupReady,
    Failed,
}
