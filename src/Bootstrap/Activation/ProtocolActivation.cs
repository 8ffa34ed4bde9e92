/*
 * Holds a parsed dashboard link's raw text, tenant host and dashboard ID.
 */
namespace AgentDashboard.Bootstrap.Activation;

public sealed class ProtocolActivation
{
    public required string RawUrl { get; init; }
    public required string Tenant { get; init; }
    public required int DashboardId { get; init; }
}
