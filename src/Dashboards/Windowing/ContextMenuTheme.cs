using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AgentDashboard.Preferences;

namespace AgentDashboard.Dashboards.Windowing;

/// <summary>
/// Applies the user's color-scheme preference (light/dark) to app-built context menus.
/// The Windows native menu otherwise renders as a light gray menu regardless of app dark-mode.
/// </summary>
internal static class ContextMenuTheme
{
    public static void Apply(ContextMenu menu, ColorScheme colorScheme)
    {
        bool dark = colorScheme == ColorScheme.Dark ||
                    (colorScheme == ColorScheme.Auto && Application.Current?.ThemeMode == System.Windows.ThemeMode.Dark);

        var background = dark ? (Brush)new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x25)) : Brushes.White;
        var foreground = dark ? (Brush)Brushes.White : Brushes.Black;

        menu.Background = background;
        menu.Foreground = foreground;

        // The menu template draws popup backgrounds with SystemColors.MenuBrushKey /
        // MenuTextBrushKey, so those resource keys are overridden here, on the ContextMenu itself.
        menu.Resources[SystemColors.MenuBrushKey] = background;
        menu.Resources[SystemColors.MenuTextBrushKey] = foreground;

        // Apply the same colors and resource overrides to each of this menu's items.
        foreach (var item in menu.Items)
        {
            if (item is MenuItem menuItem)
            {
                menuItem.Background = background;
                menuItem.Foreground = foreground;
                menuItem.Resources[SystemColors.MenuBrushKey] = background;
                menuItem.Resources[SystemColors.MenuTextBrushKey] = foreground;
            }
        }
    }
}
