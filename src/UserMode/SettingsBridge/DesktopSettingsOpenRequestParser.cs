/*
 * Accepts only one exact shape of open-settings message and turns it into a
 * DesktopSettingsOpenRequest. TryParse rejects oversized text, then requires a JSON object whose
 * keys are exactly type, version and requestId, with fixed type and version values and a canonical
 * id. Any failure, including malformed JSON, returns false with request left null.
 */
using System.Text;
using System.Text.Json;

namespace AgentDashboard.UserMode.SettingsBridge;

public sealed class DesktopSettingsOpenRequestParser
{
    public bool TryParse(
        string message,
        out DesktopSettingsOpenRequest? request)
    {
        request = null;

        // The limit counts UTF-8 bytes, not characters: 600 two-byte characters make 1,200 bytes
        // and are rejected before any parsing.
        if (string.IsNullOrEmpty(message) ||
            Encoding.UTF8.GetByteCount(message) > DesktopSettingsBridgeContract.MaximumMessageBytes)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !HasExactProperties(root, "type", "version", "requestId") ||
                !HasString(root, "type", DesktopSettingsBridgeContract.OpenType) ||
                !HasInt(root, "version", DesktopSettingsBridgeContract.Version) ||
                !TryReadCanonicalRequestId(root, out var requestId))
            {
                return false;
            }

            request = new DesktopSettingsOpenRequest(requestId);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool HasExactProperties(
        JsonElement element,
        params string[] expected)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // A repeated key fails at once, because TryGetProperty would read only one of the
            // copies.
            if (!names.Add(property.Name))
            {
                return false;
            }
        }

        // Equal counts plus every expected name present means the key set matches exactly; any
        // extra or missing key fails.
        return names.Count == expected.Length &&
            expected.All(names.Contains);
    }

    internal static bool HasString(
        JsonElement element,
        string name,
        string expected)
    {
        return element.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            value.GetString() == expected;
    }

    internal static bool HasInt(
        JsonElement element,
        string name,
        int expected)
    {
        // Comparing raw text means only the literal 1 passes; 1.0 or 1e0 are rejected even though
        // they equal 1.
        return element.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.GetRawText() == expected.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static bool TryReadCanonicalRequestId(
        JsonElement element,
        out Guid requestId)
    {
        requestId = default;
        if (!element.TryGetProperty("requestId", out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = value.GetString();
        // Format D still accepts uppercase hex, so the lowercase and length checks narrow the id
        // to the single form the result messages send back.
        return text is not null &&
            text.Length == 36 &&
            text == text.ToLowerInvariant() &&
            Guid.TryParseExact(text, "D", out requestId);
    }
}
