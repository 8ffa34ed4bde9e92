/*
 * Application modes; User is the only mode defined.
 */
namespace AgentDashboard.Bootstrap.Configuration;

public enum ApplicationMode
{
    User
}
