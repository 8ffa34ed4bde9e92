/*
 * Builds the message that tells the trusted agent dashboard page the desktop bridge is listening:
 * {type: "agentDashboardDesktopBridgeReady", version: 1}.
 */
using System.Text.Json;

namespace AgentDashboard.LinkedDashboards;

public sealed class AgentDashboardDesktopBridgeReadyMessageFactory
{
    public string CreateJson() => JsonSerializer.Serialize(new
    {
        type = AgentDashboardWebMessageHandler.DesktopBridgeReadyMessageType,
        version = AgentDashboardWebMessageHandler.DesktopBridgeReadyMessageVersion
    });
}
