/*
 * Resolves dashboard window size and start mode from configuration. Each setting falls back to a
 * default that matches the property initializer when it is missing or invalid. Width and height
 * must parse as positive numbers in the invariant culture. Start mode accepts only a small set of
 * exact lowercase words. The preferred monitor is not read from configuration here, so it stays
 * null.
 */
using AgentDashboard.Preferences;
using Microsoft.Extensions.Configuration;
using System.Globalization;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindowOptions
{
    public double Width { get; init; } = 1280;
    public double Height { get; init; } = 800;
    public DashboardStartMode StartMode { get; init; } = DashboardStartMode.Maximized;
    public MonitorInfo? PreferredMonitor { get; init; }
}

public static class DashboardWindowOptionsResolver
{
    public static DashboardWindowOptions Resolve(IConfiguration configuration)
    {
        // "-5", "0", "abc" or a missing key all give 1280; "1440.5" parses the same in every
        // locale because the invariant culture is used.
        var width = TryGetPositiveDouble(configuration["DashboardWindow:Width"], 1280);
        var height = TryGetPositiveDouble(configuration["DashboardWindow:Height"], 800);
        var mode = ParseStartMode(configuration["DashboardWindow:StartMode"]);
        return new DashboardWindowOptions { Width = width, Height = height, StartMode = mode };
    }

    /// <summary>
    /// Matching is case-sensitive, so "Centered" or "FullScreen" fall through to Maximized;
    /// "normal" is an alias for Centered.
    /// </summary>
    private static DashboardStartMode ParseStartMode(string? value) => value switch
    {
        "centered" or "normal" => DashboardStartMode.Centered,
        "fullScreen" => DashboardStartMode.FullScreen,
        "maximized" => DashboardStartMode.Maximized,
        _ => DashboardStartMode.Maximized
    };

    private static double TryGetPositiveDouble(string? value, double fallbackValue)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue) && parsedValue > 0
            ? parsedValue
            : fallbackValue;
    }
}
