/*
 * Posts a message that is already serialized to JSON, as a string.
 */
namespace AgentDashboard.LinkedDashboards;

public interface IAgentDashboardHostMessageSender
{
    void PostJson(string messageJson);
}
