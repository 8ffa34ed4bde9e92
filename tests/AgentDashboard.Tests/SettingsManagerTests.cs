/*
 * Tests the settings manager against a real JSON file in a new temporary directory. It checks the
 * defaults when no file exists and startup dashboard entries written by one manager and read back
 * by a fresh one. It also checks that ColorSchemeChanged fires only when the saved colour scheme
 * actually changes.
 */
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Preferences;

namespace AgentDashboard.Tests;

public class SettingsManagerTests
{
    /// <summary>
    /// The "nested" folder is never created here, so the round trip in the startup test only passes
    /// if the manager creates the missing folder when it writes.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nested", "user-settings.json");

    [Fact]
    public void MissingFileGivesTheDefaults()
    {
        var settings = new SettingsManager(_path).GetSettings();

        Assert.Equal(ColorScheme.Auto, settings.AgentDashboard.ColorScheme);
        Assert.Equal(AppBarDockMode.Top, settings.AgentDashboard.DockMode);
        Assert.False(settings.AgentDashboard.AllowMultipleRegularDashboards);
        Assert.Equal(DashboardStartMode.Maximized, settings.DashboardWindows.StartMode);
        Assert.Null(settings.Startup);
    }

    [Fact]
    public void StartupDashboardsAreRecordedMovedAndRemovedInTheFile()
    {
        var agent = new DashboardWindowKey(DashboardKind.Agent, 7);
        var regular = new DashboardWindowKey(DashboardKind.Regular, 7);
        var writer = new SettingsManager(_path);

        // Ensuring the same key twice still returns true, and the single entry asserted below
        // shows that no duplicate was added.
        Assert.True(writer.EnsureStartupDashboard(agent));
        Assert.True(writer.EnsureStartupDashboard(agent));
        // Same id 7 as the agent entry but a different kind, so it is a separate entry; removing
        // it must leave the agent entry in place.
        writer.EnsureStartupDashboard(regular);
        writer.UpdateStartupDashboardMonitor(agent, @"\\.\DISPLAY2");
        writer.RemoveStartupDashboard(regular);

        // A new manager reads from the file, so this proves the entries and the monitor update
        // were written, not just held in memory.
        var entry = Assert.Single(new SettingsManager(_path).GetSettings().Startup!.LastOpenDashboards!);
        Assert.Equal((DashboardKind.Agent, 7, @"\\.\DISPLAY2"), (entry.Kind, entry.Id, entry.PreferredMonitor));
    }

    [Fact]
    public void ColorSchemeChangedIsRaisedOnlyWhenTheSavedSchemeChanges()
    {
        var manager = new SettingsManager(_path);
        var raised = new List<ColorScheme>();
        manager.ColorSchemeChanged += (_, args) => raised.Add(args.ColorScheme);
        var settings = manager.GetSettings();

        // A start-mode change and a startup-dashboard write raise nothing; only the switch to Dark
        // raises, once.
        settings.DashboardWindows.StartMode = DashboardStartMode.Centered;
        manager.SaveSettings(settings);
        settings.AgentDashboard.ColorScheme = ColorScheme.Dark;
        manager.SaveSettings(settings);
        manager.EnsureStartupDashboard(new DashboardWindowKey(DashboardKind.Regular, 3));

        Assert.Equal([ColorScheme.Dark], raised);
        Assert.Equal(DashboardStartMode.Centered, manager.GetSettings().DashboardWindows.StartMode);
    }
}
