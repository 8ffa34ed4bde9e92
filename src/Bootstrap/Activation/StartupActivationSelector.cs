/*
 * Decides at startup whether the first command-line argument is a dashboard link to open, or
 * whether the main window should show.
 */
namespace AgentDashboard.Bootstrap.Activation;

public sealed class StartupActivationRequest
{
    public required StartupActivationKind Kind { get; init; }
    public ProtocolActivation? ProtocolActivation { get; init; }
}

public static class StartupActivationSelector
{
    /// <summary>
    /// Only the first argument is looked at; with no arguments the result is null.
    /// </summary>
    public static string? GetCustomUrl(string[] args) => args.Length == 0 ? null : args[0];

    public static StartupActivationRequest Select(string[] args)
    {
        var customUrl = GetCustomUrl(args);
        if (!string.IsNullOrWhiteSpace(customUrl))
        {
            // Only a dashboard link is parsed; the sign-in callback and any other argument, such as
            // a flag or a path, open the main window.
            if (!Uri.TryCreate(customUrl, UriKind.Absolute, out var uri) ||
                !uri.Scheme.Equals("agent-dashboard", StringComparison.OrdinalIgnoreCase))
            {
                return new StartupActivationRequest { Kind = StartupActivationKind.MainWindow };
            }

            // A link with the right scheme but the wrong shape does not fall back to the main
            // window: Parse throws FormatException to the caller.
            return new StartupActivationRequest
            {
                Kind = StartupActivationKind.CustomProtocol,
                ProtocolActivation = ProtocolActivationParser.Parse(customUrl)
            };
        }

        return new StartupActivationRequest
        {
            Kind = StartupActivationKind.MainWindow
        };
    }
}
