/*
 * Builds the dependency-injection container for the whole desktop app and hands it to the caller,
 * who owns its lifetime. Almost every service is a singleton, so one instance is shared by every
 * window that resolves it. The popup bridge subscription, web message handler and main window are
 * transient and come fresh on each resolve. Factory lambdas run only when their service is first
 * resolved, so a bad configuration value surfaces then rather than when the container is built.
 */
using AgentDashboard.Authentication;
using AgentDashboard.Authentication.Oidc;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Popups;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.Diagnostics;
using AgentDashboard.LinkedDashboards;
using AgentDashboard.Lifecycle;
using AgentDashboard.NativeSettings;
using AgentDashboard.Preferences;
using AgentDashboard.UserMode.Coordination;
using AgentDashboard.UserMode.OverviewBridge;
using AgentDashboard.WebView;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AgentDashboard.Bootstrap.Composition;

public static class AppCompositionRoot
{
    public static ServiceProvider Build(IConfiguration configuration)
    {
        var services = new ServiceCollection();

        // The argument's static type makes this register under IConfiguration, using the caller's
        // instance.
        services.AddSingleton(configuration);
        services.AddSingleton<SettingsManager>();
        services.AddSingleton<IWebViewEnvironmentFactory, CoreWebViewEnvironmentFactory>();
        services.AddSingleton<IWebViewEnvironmentProvider, SharedWebViewEnvironmentProvider>();
        services.AddSingleton<IApplicationDialogService, MessageBoxDialogService>();
        services.AddSingleton<IApplicationUserMessageService, ApplicationUserMessageService>();
        // Four factories read the same URL key from configuration. If the key is missing, new Uri
        // receives null and throws ArgumentNullException when the service is first resolved.
        services.AddSingleton<IAuthenticationRuntimeReadinessClassifier>(_ =>
            new AuthenticationRuntimeReadinessClassifier(
                new Uri(configuration["ElribexConnectUrl"]!)));
        services.AddSingleton<IAuthenticationManager, AuthenticationManager>();
        services.AddSingleton(_ => OidcSessionOptions.FromConfiguration(configuration));
        services.AddSingleton<OidcCallbackCoordinator>();
        services.AddSingleton<SystemOidcBrowser>();
        services.AddSingleton<IOidcTokenStore, DpapiOidcTokenStore>();
        services.AddSingleton<IOidcSessionManager, OidcSessionManager>();
        services.AddSingleton<DesktopSessionManager>();
        // The tenant is read through a delegate on each call rather than captured once, so the
        // validator follows the session manager's current tenant as it changes.
        services.AddSingleton(serviceProvider => new DashboardNavigationValidator(
            new Uri(configuration["ElribexConnectUrl"]!),
            () => serviceProvider.GetRequiredService<IOidcSessionManager>().CurrentTenant));
        services.AddSingleton<DashboardOverviewOpenRequestParser>();
        services.AddSingleton(serviceProvider => new DashboardOverviewReadinessPolicy(
            new Uri(configuration["ElribexConnectUrl"]!),
            () => serviceProvider.GetRequiredService<IOidcSessionManager>().CurrentTenant));
        services.AddSingleton<DashboardOverviewBridgeSession>();
        services.AddSingleton<ISettingsWindowService, SettingsWindowService>();
        services.AddSingleton<IDashboardOpenCommandSink, WindowManagerDashboardOpenCommandSink>();
        services.AddSingleton<IDashboardOverviewBridgeHandler, DashboardOverviewBridgeHandler>();
        services.AddSingleton<IDashboardRouteFactory>(_ => new DashboardRouteFactory(
            new Uri(configuration["ElribexConnectUrl"]!)));
        services.AddSingleton<IUserModeCoordinator, UserModeCoordinator>();
        services.AddSingleton<IOverviewActivationService, OverviewActivationService>();
        services.AddSingleton<
            AgentDashboard.Bootstrap.Restoration.IStartupDashboardRestorationCoordinator,
            AgentDashboard.Bootstrap.Restoration.StartupDashboardRestorationCoordinator>();
        services.AddSingleton(_ => DashboardWindowOptionsResolver.Resolve(configuration));
        services.AddSingleton<IDashboardLifecycleDiagnostics, DashboardLifecycleDiagnostics>();
        services.AddSingleton<IDashboardWindowControllerFactory, DashboardWindowControllerFactory>();
        services.AddSingleton<IDashboardWindowManager, DashboardWindowManager>();
        // Resolves to the same window manager instance cast to the snapshot interface, so both
        // share one state. The cast throws if the registered manager does not implement that
        // interface.
        services.AddSingleton<IDashboardWindowSnapshotSource>(serviceProvider =>
            (IDashboardWindowSnapshotSource)serviceProvider.GetRequiredService<IDashboardWindowManager>());
        services.AddSingleton<IApplicationLifecycle, ApplicationLifecycleManager>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<AgentDashboardPopupBridge>();
        services.AddTransient<AgentDashboardPopupBridgeSubscription>();
        services.AddSingleton<IAgentDashboardNotificationSink, ToastAgentDashboardNotificationSink>();
        services.AddSingleton<AgentDashboardDesktopBridgeReadyMessageFactory>();
        services.AddSingleton<AgentDashboardLinkedDashboardMenuBuilder>();
        services.AddSingleton<AgentDashboardLinkedDashboardMenuContributor>();
        services.AddTransient<AgentDashboardWebMessageHandler>();
        services.AddTransient<MainWindow>();

        // No validation options are passed, so an unregistered dependency is reported only when a
        // service that needs it is resolved.
        return services.BuildServiceProvider();
    }
}
