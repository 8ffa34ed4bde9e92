/*
 * Immutable records describe a detail popup: an anchor rectangle, a title, a theme, and columns
 * with rows of coloured text cells. The request is handed to a sink that shows or hides it.
 * Pin-change arguments carry the request id and the new pinned state.
 */
namespace AgentDashboard.DetailFlyout;

public sealed record AgentDashboardDetailAnchor(double X, double Y, double Width, double Height);

public sealed record AgentDashboardDetailColumn(string Id, string Name);

public sealed record AgentDashboardDetailCell(string Text, string BackgroundColor, string TextColor);

/// <summary>
/// Each row holds its own list of cells, and nothing here checks that the count matches the
/// request's Columns.
/// </summary>
public sealed record AgentDashboardDetailRow(string Id, IReadOnlyList<AgentDashboardDetailCell> Cells);

public sealed record AgentDashboardDetailPinChangedEventArgs(string RequestId, bool IsPinned);

public sealed record AgentDashboardDetailRequest(
    string RequestId,
    AgentDashboardDetailAnchor Anchor,
    string Title,
    string Theme,
    IReadOnlyList<AgentDashboardDetailColumn> Columns,
    IReadOnlyList<AgentDashboardDetailRow> Rows);

public interface IAgentDashboardDetailSink
{
    void Show(AgentDashboardDetailRequest request);

    void Hide();

    /// <summary>
    /// The default implementation only calls Hide, so dismissing and hiding act the same unless a
    /// sink overrides this.
    /// </summary>
    void Dismiss()
    {
        Hide();
    }
}
