/*
 * Masks secrets in log text: first values of sensitive key=value pairs, then bearer tokens and
 * cookie header contents.
 */
using System.Text.RegularExpressions;

namespace AgentDashboard.Bootstrap.Diagnostics;

public static partial class BootstrapLogSanitizer
{
    public static string Sanitize(string value)
    {
        var sanitized = value;
        // For example, code=abc&state=x becomes code=[REDACTED]&state=x, and Bearer abc def
        // becomes Bearer [REDACTED] up to the end of the line.
        sanitized = SensitiveQueryPattern().Replace(sanitized, "$1=[REDACTED]");
        sanitized = HeaderPattern().Replace(sanitized, "$1[REDACTED]");
        return sanitized;
    }

    [GeneratedRegex(
        "(?i)(token|access_token|refresh_token|id_token|code|password|client_secret|authorization|cookie|" +
        "session|credential|secret|api[_-]?key)=([^&\\s]+)")]
    private static partial Regex SensitiveQueryPattern();

    [GeneratedRegex(
        @"(?i)(authorization:\s*bearer\s+|cookie:\s*|set-cookie:\s*|bearer\s+)([^\r\n]+)")]
    private static partial Regex HeaderPattern();
}
