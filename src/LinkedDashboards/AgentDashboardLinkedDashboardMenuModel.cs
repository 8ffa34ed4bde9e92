namespace AgentDashboard.LinkedDashboards;

/// <summary>
/// Presentation projection for the current linked-dashboard snapshot.
/// Empty has no follow-on separator, root submenu, or dashboard items.
/// </summary>
public sealed class AgentDashboardLinkedDashboardMenuModel
{
    public AgentDashboardLinkedDashboardMenuModel(
        string? rootHeaderText,
        IReadOnlyList<AgentDashboardLinkedDashboardMenuItem> items)
    {
        RootHeaderText = rootHeaderText;
        Items = items;
    }

    public string? RootHeaderText { get; }

    public IReadOnlyList<AgentDashboardLinkedDashboardMenuItem> Items { get; }

    public bool HasEntries => Items.Count > 0;

    public bool IsDirectAction => HasEntries && string.IsNullOrEmpty(RootHeaderText);

    public static AgentDashboardLinkedDashboardMenuModel Empty { get; } = new(
        null,
        Array.Empty<AgentDashboardLinkedDashboardMenuItem>());
}
