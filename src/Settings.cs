/*
 * Holds the user preferences in sections (the agent bar, the regular dashboard windows and the
 * dashboards to reopen at start) and stores them as JSON in user-settings.json under local
 * application data, in a folder named from the entry assembly's company and product attributes.
 * GetSettings returns defaults when the file is missing or reads as null, and SaveSettings
 * rewrites the whole file, creating the folder first.
 */
using System.Reflection;
using System.Text.Json;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Preferences;

namespace AgentDashboard
{
    public class Settings
    {
        public AgentDashboardSettings AgentDashboard { get; set; } = new();
        public DashboardWindowSettings DashboardWindows { get; set; } = new();
        public StartupSettings? Startup { get; set; }
        public string? LastOpenedUri { get; set; }
    }

    public class AgentDashboardSettings
    {
        public ColorScheme ColorScheme { get; set; }
        /// <summary>
        /// Top when nothing was saved; ColorScheme defaults to Auto, its first member.
        /// </summary>
        public AppBarDockMode DockMode { get; set; } = AppBarDockMode.Top;
        /// <summary>
        /// Null until a monitor is chosen; the bar then uses the leftmost display.
        /// </summary>
        public string? PreferredMonitor { get; set; }
        public bool AllowMultipleRegularDashboards { get; set; }
    }

    public class DashboardWindowSettings
    {
        public string? PreferredMonitor { get; set; }
        public DashboardStartMode StartMode { get; set; } = DashboardStartMode.Maximized;
    }

    public class StartupSettings
    {
        public List<StartupDashboardReference>? LastOpenDashboards { get; set; }
    }

    public class StartupDashboardReference
    {
        public DashboardKind Kind { get; set; }
        public int Id { get; set; }
        public string? PreferredMonitor { get; set; }
    }

    public sealed class ColorSchemeChangedEventArgs(ColorScheme colorScheme) : EventArgs
    {
        public ColorScheme ColorScheme { get; } = colorScheme;
    }

    public class SettingsManager
    {
        private readonly string _filePath;
        private readonly object _sync = new();

        public SettingsManager()
            : this(GetLocalFilePath("user-settings.json"))
        {
        }

        internal SettingsManager(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Raised by SaveSettings when the saved colour scheme differs from the one in the file.
        /// </summary>
        public event EventHandler<ColorSchemeChangedEventArgs>? ColorSchemeChanged;

        private static string GetLocalFilePath(string fileName)
        {
            var settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var company = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyCompanyAttribute>().FirstOrDefault()!;
            var product = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyProductAttribute>().FirstOrDefault()!;
            // Gives local app data / company / product / user-settings.json.
            return Path.Combine(settingsFolder, company.Company, product.Product, fileName);
        }

        public Settings GetSettings()
        {
            if (File.Exists(_filePath))
            {
                string fileContent = File.ReadAllText(_filePath);
                var result = fileContent?.DeserializeJson<Settings>();
                return result ?? new Settings();
            }
            return new Settings();
        }

        public void SaveSettings(Settings settings)
        {
            ColorScheme previousScheme;
            lock (_sync)
            {
                previousScheme = GetSettings().AgentDashboard.ColorScheme;
                string settingsContent = settings.SerializeJson();
                // The folder is created on every save, so the first save works on a fresh machine.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                File.WriteAllText(_filePath, settingsContent);
            }

            if (previousScheme != settings.AgentDashboard.ColorScheme)
            {
                ColorSchemeChanged?.Invoke(this, new ColorSchemeChangedEventArgs(settings.AgentDashboard.ColorScheme));
            }
        }

        /// <summary>
        /// Records the dashboard for reopening at the next start; true when it is in the list.
        /// </summary>
        public bool EnsureStartupDashboard(DashboardWindowKey key)
        {
            return UpdateStartupDashboards(dashboards =>
            {
                if (Find(dashboards, key) is null)
                {
                    dashboards.Add(new StartupDashboardReference { Kind = key.Kind, Id = key.DashboardId });
                }

                return true;
            });
        }

        public void RemoveStartupDashboard(DashboardWindowKey key)
        {
            UpdateStartupDashboards(dashboards =>
                dashboards.RemoveAll(entry => entry.Kind == key.Kind && entry.Id == key.DashboardId) > 0);
        }

        public void UpdateStartupDashboardMonitor(DashboardWindowKey key, string? monitorId)
        {
            UpdateStartupDashboards(dashboards =>
            {
                if (Find(dashboards, key) is not { } entry)
                {
                    return false;
                }

                entry.PreferredMonitor = monitorId;
                return true;
            });
        }

        /// <summary>
        /// Reads the file, lets update change the startup list and saves it when update returns true.
        /// </summary>
        private bool UpdateStartupDashboards(Func<List<StartupDashboardReference>, bool> update)
        {
            lock (_sync)
            {
                var settings = GetSettings();
                settings.Startup ??= new StartupSettings();
                settings.Startup.LastOpenDashboards ??= new List<StartupDashboardReference>();
                if (!update(settings.Startup.LastOpenDashboards))
                {
                    return false;
                }

                SaveSettings(settings);
                return true;
            }
        }

        private static StartupDashboardReference? Find(List<StartupDashboardReference> dashboards, DashboardWindowKey key) =>
            dashboards.FirstOrDefault(entry => entry.Kind == key.Kind && entry.Id == key.DashboardId);
    }

    public static class JsonExtensions
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public static string SerializeJson<T>(this T value) => JsonSerializer.Serialize(value, Options);

        public static T? DeserializeJson<T>(this string json) => JsonSerializer.Deserialize<T>(json, Options);
    }
}
