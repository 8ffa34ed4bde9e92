/*
 * Holds the bootstrap service URL, application mode and logging settings; logging defaults to the
 * per-user log directory.
 */
using AgentDashboard.Bootstrap.Diagnostics;

namespace AgentDashboard.Bootstrap.Configuration;

public sealed class BootstrapApplicationOptions
{
    public required Uri ServiceUrl { get; init; }

    public ApplicationMode Mode { get; init; }

    public BootstrapLoggingOptions Logging { get; init; } = new()
    {
        LogDirectory = BootstrapLogger.GetDefaultLogDirectory()
    };
}
