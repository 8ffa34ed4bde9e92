/*
 * Reports whether full user mode is currently active.
 */
namespace AgentDashboard.UserMode.Coordination;

public interface IUserModeCoordinator
{
    bool IsFullUserModeActive { get; }
}
