/*
 * Generates short random uppercase hexadecimal identifiers.
 */
namespace AgentDashboard.Diagnostics;

public static class DiagnosticCorrelation
{
    public static string Create()
    {
        // Format "N" gives 32 hex digits with no hyphens. The first 12 are kept and uppercased,
        // for example "3F2A9C01B7D4".
        return Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    }
}
