/*
 * Turns an agent-dashboard activation URI into a ProtocolActivation, taking the tenant from the
 * host and a positive dashboard ID from an id path; any other shape throws FormatException.
 */
namespace AgentDashboard.Bootstrap.Activation;

public static class ProtocolActivationParser
{
    public static ProtocolActivation Parse(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("agent-dashboard", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new FormatException("The Agent Dashboard activation URI is invalid.");
        }

        var segments = uri.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
        // A zero or negative ID, extra segments, a query or a fragment all fail here.
        if (segments.Length != 2 || !segments[0].Equals("id", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(segments[1], out var dashboardId) || dashboardId <= 0 ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new FormatException("The Agent Dashboard activation URI must contain a dashboard ID.");
        }

        return new ProtocolActivation
        {
            RawUrl = url,
            Tenant = uri.Host,
            DashboardId = dashboardId
        };
    }
}
