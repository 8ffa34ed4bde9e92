/*
 * Maps the chosen colour scheme onto WPF's application-wide ThemeMode, so every window follows the
 * same light, dark or system theme.
 */
using System.Windows;

namespace AgentDashboard;

using AgentDashboard.Preferences;

/// <summary>
/// Styling helpers for the application theme.
/// </summary>
public static class Styling
{
    /// <summary>
    /// Applies the requested color scheme to the current application.
    /// </summary>
    public static void ApplyApplicationTheme(ColorScheme colorScheme)
    {
        switch (colorScheme)
        {
            case ColorScheme.Light:
                Application.Current.ThemeMode = ThemeMode.Light;
                break;
            case ColorScheme.Dark:
                Application.Current.ThemeMode = ThemeMode.Dark;
                break;
            // Any other value, including System or a value outside the enum, follows the system
            // theme instead of throwing.
            default:
                Application.Current.ThemeMode = ThemeMode.System;
                break;
        }
    }
}
