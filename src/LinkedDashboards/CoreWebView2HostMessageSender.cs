using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.LinkedDashboards;

/// <summary>
/// Fixed native-to-trusted-page sender for the one instance owned by a hooked CoreWebView2 port.
/// It exposes no per-message target parameter.
/// </summary>
public sealed class CoreWebView2HostMessageSender : IAgentDashboardHostMessageSender
{
    private readonly CoreWebView2 _coreWebView2;

    public CoreWebView2HostMessageSender(CoreWebView2 coreWebView2)
    {
        _coreWebView2 = coreWebView2;
    }

    public void PostJson(string messageJson)
    {
        _coreWebView2.PostWebMessageAsJson(messageJson);
    }
}
