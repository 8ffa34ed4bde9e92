/*
 * Holds the bar's user preferences and stores them as JSON in user-settings.json under local
 * application data, in a folder named from the entry assembly's company and product attributes.
 * GetSettings returns defaults when the file is missing or reads as null, and SaveSettings
 * rewrites the whole file, creating the folder first.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgentDashboard
{
    public enum ColorScheme
    {
        [JsonPropertyName("auto")]
        Auto,

        [JsonPropertyName("light")]
        Light,

        [JsonPropertyName("dark")]
        Dark,
    }

    public class Settings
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
        public string? LastOpenedUri { get; set; }
    }

    public class SettingsManager
    {
        private readonly string _filePath = GetLocalFilePath("user-settings.json");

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
            string settingsContent = settings.SerializeJson();
            // The folder is created on every save, so the first save works on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, settingsContent);
        }
    }
}
