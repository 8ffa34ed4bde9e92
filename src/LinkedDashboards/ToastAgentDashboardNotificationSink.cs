/*
 * Shows a desktop toast through the toolkit's ToastContentBuilder, with the title as the first
 * text line and the body as the second.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace AgentDashboard.LinkedDashboards;

/// <summary>
/// Desktop-local notification presenter.
/// </summary>
public sealed class ToastAgentDashboardNotificationSink : IAgentDashboardNotificationSink
{
    public void ShowNotification(string title, string body)
    {
        new ToastContentBuilder()
            .AddText(title)
            .AddText(body)
            .Show();
    }
}
