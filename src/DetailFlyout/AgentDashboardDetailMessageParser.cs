/*
 * Reads the trusted page's detail flyout messages, as strictly as the linked-dashboard snapshot:
 *   show = {type: "agentDashboardDetailShow", version: 1, requestId: string,
 *           anchor: {x, y, width, height} (WebView client coordinates; width, height >= 0),
 *           title: string, theme: "light" | "dark", columns: [{id, name}],
 *           rows: [{id, cells: [{text, backgroundColor, textColor}]}]}
 *   hide = {type: "agentDashboardDetailHide", version: 1, requestId?: string}
 * Each value must have that JSON kind; numbers must be finite (an overflowing one reads as
 * infinity); texts hold at most 100 characters and no control characters, ids are not blank;
 * colours are "#RRGGBB"; there are at most 25 columns and 100 rows, and every row has one cell per
 * column. Anything else is refused.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using AgentDashboard.LinkedDashboards;

namespace AgentDashboard.DetailFlyout;

/// <summary>
/// Checks messages by chaining small readers, each adding one rule on top of the one below it.
/// TryGetProperty demands an object holding a value of the right JSON kind; TryGetString,
/// TryGetNumber and TryGetArray build on it; TryGetText adds the length and control-character
/// limits, and TryGetId adds the non-blank rule. TryParseShow reads the header fields first, then
/// the columns, then the rows and their cells. It returns false at the first broken rule, so a
/// refused message never yields a partial request.
/// </summary>
public static class AgentDashboardDetailMessageParser
{
    private const int MessageVersion = 1;
    private const int MaxColumnCount = 25;
    private const int MaxRowCount = 100;
    private const int MaxTextLength = 100;

    /// <summary>
    /// A missing requestId is accepted, but one that is present must pass the id rules; a JSON null
    /// requestId is refused because its kind is not String.
    /// </summary>
    public static bool IsValidHide(JsonElement root) =>
        HasTypeAndVersion(root, AgentDashboardWebMessageHandler.DetailHideMessageType) &&
        (!root.TryGetProperty("requestId", out _) || TryGetId(root, "requestId", out _));

    public static bool TryParseShow(JsonElement root, out AgentDashboardDetailRequest? request)
    {
        // Each false return leaves request null.
        request = null;
        // The theme is compared only after TryGetString succeeds, so a non-string theme fails
        // before the comparison.
        if (!HasTypeAndVersion(root, AgentDashboardWebMessageHandler.DetailShowMessageType) ||
            !TryGetId(root, "requestId", out var requestId) ||
            !TryGetAnchor(root, out var anchor) ||
            !TryGetText(root, "title", out var title) ||
            !TryGetString(root, "theme", out var theme) ||
            theme is not ("light" or "dark") ||
            !TryGetArray(root, "columns", MaxColumnCount, out var columnElements) ||
            !TryGetArray(root, "rows", MaxRowCount, out var rowElements))
        {
            return false;
        }

        // Columns are collected before any row is read because each row's cell count is checked
        // against columns.Count.
        var columns = new List<AgentDashboardDetailColumn>();
        foreach (var columnElement in columnElements.EnumerateArray())
        {
            if (!TryGetId(columnElement, "id", out var id) || !TryGetText(columnElement, "name", out var name))
            {
                return false;
            }

            columns.Add(new AgentDashboardDetailColumn(id, name));
        }

        var rows = new List<AgentDashboardDetailRow>();
        foreach (var rowElement in rowElements.EnumerateArray())
        {
            // With 3 columns, a row of 4 cells exceeds the limit passed to TryGetArray, and a row
            // of 2 cells fails the length check, so only exactly 3 passes. With no columns, every
            // row must have an empty cells array.
            if (!TryGetId(rowElement, "id", out var id) ||
                !TryGetArray(rowElement, "cells", columns.Count, out var cellElements) ||
                cellElements.GetArrayLength() != columns.Count)
            {
                return false;
            }

            var cells = new List<AgentDashboardDetailCell>();
            foreach (var cellElement in cellElements.EnumerateArray())
            {
                if (!TryGetText(cellElement, "text", out var text) ||
                    !TryGetColor(cellElement, "backgroundColor", out var backgroundColor) ||
                    !TryGetColor(cellElement, "textColor", out var textColor))
                {
                    return false;
                }

                cells.Add(new AgentDashboardDetailCell(text, backgroundColor, textColor));
            }

            rows.Add(new AgentDashboardDetailRow(id, cells));
        }

        request = new AgentDashboardDetailRequest(requestId, anchor, title, theme, columns, rows);
        return true;
    }

    /// <summary>
    /// A version written as a JSON string, such as "1", fails the Number kind check before
    /// TryGetInt32 runs.
    /// </summary>
    private static bool HasTypeAndVersion(JsonElement root, string type) =>
        TryGetString(root, "type", out var actualType) &&
        actualType == type &&
        root.TryGetProperty("version", out var versionElement) &&
        versionElement.ValueKind == JsonValueKind.Number &&
        versionElement.TryGetInt32(out var version) &&
        version == MessageVersion;

    private static bool TryGetAnchor(JsonElement root, [NotNullWhen(true)] out AgentDashboardDetailAnchor? anchor)
    {
        anchor = null;
        // A non-object anchor fails inside TryGetNumber, which checks the element's kind. Negative
        // x and y are allowed, and so are zero width and height.
        if (!root.TryGetProperty("anchor", out var anchorElement) ||
            !TryGetNumber(anchorElement, "x", out var x) ||
            !TryGetNumber(anchorElement, "y", out var y) ||
            !TryGetNumber(anchorElement, "width", out var width) ||
            !TryGetNumber(anchorElement, "height", out var height) ||
            width < 0 ||
            height < 0)
        {
            return false;
        }

        anchor = new AgentDashboardDetailAnchor(x, y, width, height);
        return true;
    }

    private static bool TryGetArray(JsonElement element, string name, int maxLength, out JsonElement array) =>
        TryGetProperty(element, name, JsonValueKind.Array, out array) && array.GetArrayLength() <= maxLength;

    private static bool TryGetNumber(JsonElement element, string name, out double value)
    {
        value = 0;
        // An overflowing number such as 1e400 parses as infinity, and double.IsFinite refuses it,
        // so value is never infinite when the method returns true.
        return TryGetProperty(element, name, JsonValueKind.Number, out var number) &&
            number.TryGetDouble(out value) &&
            double.IsFinite(value);
    }

    private static bool TryGetId(JsonElement element, string name, out string id) =>
        TryGetText(element, name, out id) && !string.IsNullOrWhiteSpace(id);

    /// <summary>
    /// Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane uses
    /// two of the 100. An empty text passes here but fails TryGetId.
    /// </summary>
    private static bool TryGetText(JsonElement element, string name, out string text) =>
        TryGetString(element, name, out text) && text.Length <= MaxTextLength && !text.Any(char.IsControl);

    /// <summary>
    /// "#1a2B3c" passes because either letter case is allowed; "#FFF" fails the length check, and
    /// "#GG0000" fails the hex digit check.
    /// </summary>
    private static bool TryGetColor(JsonElement element, string name, out string color) =>
        TryGetString(element, name, out color) &&
        color.Length == 7 &&
        color[0] == '#' &&
        color.Skip(1).All(char.IsAsciiHexDigit);

    private static bool TryGetString(JsonElement element, string name, out string value)
    {
        value = string.Empty;
        if (!TryGetProperty(element, name, JsonValueKind.String, out var stringElement))
        {
            return false;
        }

        // GetString cannot return null here because the kind was already checked to be String.
        value = stringElement.GetString()!;
        return true;
    }

    private static bool TryGetProperty(JsonElement element, string name, JsonValueKind kind, out JsonElement property)
    {
        // property stays default whenever element is not an object or lacks the name.
        property = default;
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out property) &&
            property.ValueKind == kind;
    }
}
