/*
 * How the application was launched: as the main window or through the custom protocol.
 */
namespace AgentDashboard.Bootstrap.Activation;

public enum StartupActivationKind
{
    MainWindow,
    CustomProtocol
}
