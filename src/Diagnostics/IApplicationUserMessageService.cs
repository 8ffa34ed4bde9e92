/*
 * Presents a structured AppUserMessage to the user.
 */
namespace AgentDashboard.Diagnostics;

public interface IApplicationUserMessageService
{
    void Show(AppUserMessage message);
}
