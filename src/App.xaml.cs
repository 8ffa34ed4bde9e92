/*
 * The start: one instance per user. A second start hands its argument to the running instance over
 * a named pipe and ends. The first runs AppBootstrapper, shows its failure and ends, or registers the
 * OIDC callback scheme, shows MainWindow through NavigationService and dispatches its own argument
 * and every forwarded one: OIDC callbacks end the sign-in wait, agent-dashboard links open that
 * agent dashboard, anything else activates MainWindow.
 */
using System.IO.Pipes;
using System.Windows;
using AgentDashboard.Authentication.Oidc;
using AgentDashboard.Bootstrap;
using AgentDashboard.Bootstrap.Activation;
using AgentDashboard.Bootstrap.Configuration;
using AgentDashboard.Bootstrap.Diagnostics;
using AgentDashboard.Bootstrap.Restoration;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace AgentDashboard;

public partial class App : Application
{
    /// <summary>
    /// The same name serves as the per-user mutex name (with the Local\ prefix) and as the pipe
    /// name, so a start finds the instance and pipe of its own user only.
    /// </summary>
    private static readonly string InstanceName = $"Elribex.AgentDashboard.{Environment.UserName}";
    /// <summary>
    /// Cancelled in OnExit to end the pipe listener loop.
    /// </summary>
    private readonly CancellationTokenSource _exitCancellation = new();
    /// <summary>
    /// Created owned and kept open for the process lifetime, so later starts by the same user find
    /// it existing until OnExit disposes it.
    /// </summary>
    private Mutex? _instanceMutex;
    private ServiceProvider? _serviceProvider;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The argument is read before the instance check so a second start can forward it
        // unchanged.
        var argument = StartupActivationSelector.GetCustomUrl(e.Args);

        // isNewInstance is true only when this call created the mutex; the Local\ prefix scopes
        // the name to the current session.
        _instanceMutex = new Mutex(true, @"Local\" + InstanceName, out var isNewInstance);
        // A forwarding process sends its argument and shuts down without bootstrapping or showing
        // any window.
        if (SingleInstanceDecision.ShouldForwardToExistingInstance(isNewInstance))
        {
            ForwardToExistingInstance(argument);
            Shutdown();
            return;
        }

        var result = new AppBootstrapper(
                AppContext.BaseDirectory,
                new ServiceUrlResolver(new WindowsRegistryReader()))
            .Run(e.Args);
        // The user sees only a message carrying the failure's correlation id.
        if (result.State == BootstrapState.Failed)
        {
            new ApplicationUserMessageService(new MessageBoxDialogService())
                .Show(AppErrorCatalog.BootstrapFailureMessage(result.FailureCorrelationId!));
            Shutdown();
            return;
        }

        // When bootstrapping did not fail, the provider is taken as non-null.
        _serviceProvider = result.ServiceProvider!;
        OidcProtocolRegistration.EnsureRegistered();
        // The listener is not awaited; it keeps running until the exit token is cancelled.
        _ = ListenForForwardedActivationsAsync(_exitCancellation.Token);

        await _serviceProvider.GetRequiredService<NavigationService>().ShowAsync<MainWindow>();
        // The own argument is handled only after MainWindow has been shown. An OIDC callback takes
        // precedence over a protocol activation.
        if (OidcCallbackCoordinator.IsOidcCallback(argument))
        {
            _serviceProvider.GetRequiredService<OidcCallbackCoordinator>().TryComplete(argument!);
        }
        else if (result.StartupActivation?.ProtocolActivation is { } activation)
        {
            await OpenProtocolActivationAsync(activation);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling first ends the listener before the services it dispatches to are disposed.
        _exitCancellation.Cancel();
        _serviceProvider?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Connect waits up to five seconds for a listening server. Any failure is logged and shown
    /// with one correlation id, and the caller still shuts down.
    /// </summary>
    private static void ForwardToExistingInstance(string? argument)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            client.Connect(TimeSpan.FromSeconds(5));
            // The message has no length prefix: the writer, disposed before the client, flushes
            // the text, and closing the pipe marks its end for the server's ReadToEndAsync.
            using var writer = new StreamWriter(client);
            // A null argument is sent as an empty string.
            writer.Write(argument ?? string.Empty);
        }
        catch (Exception exception)
        {
            var correlationId = DiagnosticCorrelation.Create();
            BootstrapLogger.CreateDefault().LogDiagnostic(
                AppErrorCatalog.ExistingInstanceForwardFailure(correlationId, exception));
            new ApplicationUserMessageService(new MessageBoxDialogService())
                .Show(AppErrorCatalog.ExistingInstanceForwardFailureMessage(correlationId));
        }
    }

    /// <summary>
    /// Only one server instance exists at a time, so activations are read and handled one after
    /// another. A new server is created for each connection.
    /// </summary>
    private async Task ListenForForwardedActivationsAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    InstanceName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(server);
                var argument = await reader.ReadToEndAsync(cancellationToken);
                // InvokeAsync with an async lambda yields a DispatcherOperation of Task; Unwrap
                // waits for the handler itself to finish on the UI thread before the next
                // connection is accepted.
                await Dispatcher.InvokeAsync(() => HandleForwardedActivationAsync(argument)).Task.Unwrap();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that disconnects early loses only its own activation.
            }
        }
    }

    /// <summary>
    /// Exceptions are caught and reported here, so none reach the listener loop. The listener
    /// starts only after _serviceProvider is set.
    /// </summary>
    private async Task HandleForwardedActivationAsync(string argument)
    {
        try
        {
            if (OidcCallbackCoordinator.IsOidcCallback(argument))
            {
                _serviceProvider!.GetRequiredService<OidcCallbackCoordinator>().TryComplete(argument);
                return;
            }

            // An empty message becomes an empty argument list.
            var request = StartupActivationSelector.Select(argument.Length == 0 ? [] : [argument]);
            if (request.ProtocolActivation is { } activation)
            {
                await OpenProtocolActivationAsync(activation);
                return;
            }

            await _serviceProvider!.GetRequiredService<NavigationService>().ShowAsync<MainWindow>();
        }
        catch (Exception exception)
        {
            _serviceProvider!.GetRequiredService<IDashboardLifecycleDiagnostics>().Report(
                AppErrorCatalog.ProtocolActivationFailure(DiagnosticCorrelation.Create(), exception));
        }
    }

    /// <summary>
    /// The tenant is set and pending restoration skipped before the agent dashboard is opened. An
    /// exception from any step propagates to the caller.
    /// </summary>
    private async Task OpenProtocolActivationAsync(ProtocolActivation activation)
    {
        var services = _serviceProvider!;
        await services.GetRequiredService<IOidcSessionManager>().SetLoginTenantAsync(activation.Tenant);
        services.GetRequiredService<IStartupDashboardRestorationCoordinator>().SkipPendingRestoration();
        await services.GetRequiredService<IDashboardWindowManager>().OpenDashboardAsync(
            new DashboardWindowKey(DashboardKind.Agent, activation.DashboardId));
    }
}
