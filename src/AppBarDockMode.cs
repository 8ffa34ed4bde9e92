/*
 * Lists the four screen edges an app bar can dock to, each tagged with a lowercase JSON name.
 */
using System.Text.Json.Serialization;

namespace AgentDashboard;

public enum AppBarDockMode
{
    [JsonPropertyName("left")]
    Left,

    [JsonPropertyName("top")]
    Top,

    [JsonPropertyName("right")]
    Right,

    [JsonPropertyName("bottom")]
    Bottom
}
