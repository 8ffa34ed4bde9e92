/*
 * Color scheme choices, each tagged with a lowercase JSON name.
 */
using System.Text.Json.Serialization;

namespace AgentDashboard.Preferences;

public enum ColorScheme
{
    [JsonPropertyName("auto")]
    Auto = 0,

    [JsonPropertyName("light")]
    Light = 1,

    [JsonPropertyName("dark")]
    Dark = 2
}
