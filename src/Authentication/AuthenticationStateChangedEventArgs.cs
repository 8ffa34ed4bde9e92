/*
 * Carries the authentication runtime state before and after a change; both values are required at
 * initialization.
 */
namespace AgentDashboard.Authentication;

public sealed class AuthenticationStateChangedEventArgs : EventArgs
{
    public required AuthenticationRuntimeState PreviousState { get; init; }
    public required AuthenticationRuntimeState CurrentState { get; init; }
}
