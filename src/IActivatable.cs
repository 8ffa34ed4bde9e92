/*
 * An object that can be activated asynchronously with an arbitrary, possibly null, argument list.
 */
namespace AgentDashboard;

public interface IActivatable
{
    Task ActivateAsync(params object?[]? args);
}
