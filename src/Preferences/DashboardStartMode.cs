/*
 * How a dashboard window starts: centered, maximized or full screen.
 */
using System.Text.Json.Serialization;

namespace AgentDashboard.Preferences;

public enum DashboardStartMode
{
    Centered = 0,
    Maximized = 1,
    FullScreen = 2
}
