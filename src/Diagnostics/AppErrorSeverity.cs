/*
 * Three severity levels for application errors, from lowest to highest.
 */
namespace AgentDashboard.Diagnostics;

public enum AppErrorSeverity
{
    Information,
    Warning,
    Error
}
