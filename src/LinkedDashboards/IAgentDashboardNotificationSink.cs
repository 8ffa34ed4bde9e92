/*
 * Shows a notification made of a title and a body.
 */
namespace AgentDashboard.LinkedDashboards;

public interface IAgentDashboardNotificationSink
{
    void ShowNotification(string title, string body);
}
