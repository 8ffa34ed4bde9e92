/*
 * Broad areas to which an application error is attributed.
 */
namespace AgentDashboard.Diagnostics;

public enum AppErrorCategory
{
    Configuration,
    Authentication,
    Backend,
    WebView,
    Window,
    Shutdown,
    ApplicationFlow,
    System
}
