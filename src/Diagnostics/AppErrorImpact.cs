/*
 * Scope of an error's effect, from fatal startup to a local component.
 */
namespace AgentDashboard.Diagnostics;

public enum AppErrorImpact
{
    FatalStartup,
    IsolatedWindow,
    Recoverable,
    Rejected,
    Cancelled,
    BlockedAction,
    LocalComponent
}
