/*
 * Severity levels for bootstrap logging, ordered from Trace up to Critical.
 */
namespace AgentDashboard.Bootstrap.Diagnostics;

public enum BootstrapLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
}
