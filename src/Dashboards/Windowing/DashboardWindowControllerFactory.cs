/*
 * Builds a dashboard window controller on each Create call. It reads the current settings, takes a
 * snapshot of the monitors and resolves a presentation (target monitor and start mode) for the
 * requested kind. It then constructs either the agent window or a regular window. The window's web
 * view is wrapped in an adapter bound to the desktop session manager and given a host carrying the
 * navigation validator and diagnostics. The controller receives that host plus a delegate that
 * builds an equivalent host for any other web view.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Hosting;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Popups;
using AgentDashboard.Diagnostics;
using AgentDashboard.Lifecycle;
using AgentDashboard.LinkedDashboards;
using AgentDashboard.Preferences;
using AgentDashboard.UserMode.Coordination;
using AgentDashboard.Authentication.Oidc;
using AgentDashboard.WebView;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindowControllerFactory : IDashboardWindowControllerFactory
{
    private readonly IWebViewEnvironmentProvider _environmentProvider;
    private readonly DashboardWindowOptions _windowOptions;

    private readonly DashboardNavigationValidator _navigationValidator;

    private readonly IDashboardLifecycleDiagnostics _diagnostics;

    private readonly IApplicationUserMessageService _userMessageService;

    private readonly SettingsManager _settingsManager;

    private readonly AgentDashboardLinkedDashboardMenuContributor _linkedDashboardMenuContributor;

    private readonly IOverviewActivationService _overviewActivationService;

    private readonly IServiceProvider _serviceProvider;

    private readonly DesktopSessionManager _desktopSessionManager;


    public DashboardWindowControllerFactory(
        IWebViewEnvironmentProvider environmentProvider,
        DashboardWindowOptions windowOptions,
            DashboardNavigationValidator navigationValidator,
            IDashboardLifecycleDiagnostics diagnostics,
            IApplicationUserMessageService userMessageService, 
            SettingsManager settingsManager,
            AgentDashboardLinkedDashboardMenuContributor linkedDashboardMenuContributor,
            IOverviewActivationService overviewActivationService,
            IServiceProvider serviceProvider,
            DesktopSessionManager desktopSessionManager)
    {
        _environmentProvider = environmentProvider;
        _windowOptions = windowOptions;
        _navigationValidator = navigationValidator;
        _diagnostics = diagnostics;
        _userMessageService = userMessageService;
        _settingsManager = settingsManager;
        _linkedDashboardMenuContributor = linkedDashboardMenuContributor;
        _overviewActivationService = overviewActivationService;
        _serviceProvider = serviceProvider;
        _desktopSessionManager = desktopSessionManager;
    }
    /// <summary>
    /// Parameterless overload creates a regular dashboard with no preferred-monitor hint.
    /// </summary>
    public IDashboardWindowController Create() => Create(DashboardKind.Regular);

    public IDashboardWindowController Create(DashboardKind kind, string? dashboardPreferredMonitor = null)
    {
        // Settings are read on every call, so a change affects the next window created, not
        // existing ones.
        var settings = _settingsManager.GetSettings();
        // Materialised once so the resolver and the lookup below see the same monitor snapshot.
        var monitors = MonitorInfo.GetAllMonitors().ToArray();
        var presentation = DashboardWindowPresentationResolver.Resolve(
            kind,
            settings,
            monitors.Select(m => new DashboardMonitorCandidate(m.DeviceId, m.IsPrimary)).ToArray(),
            dashboardPreferredMonitor);
        // Ordinal device-id match; yields null when no monitors exist or the resolved id is not in
        // the snapshot.
        var monitor = monitors.FirstOrDefault(m => string.Equals(m.DeviceId, presentation.MonitorDeviceId, StringComparison.Ordinal));

        IDashboardWindowView window;
        if (kind == DashboardKind.Agent)
        {
            // GetService returns null for an unregistered service, and that null is passed on
            // unchanged.
            var lifecycle = _serviceProvider.GetService<IApplicationLifecycle>();
            // The agent window cannot open without a display, so a null monitor throws here. The
            // message handler and popup subscription are resolved through delegates, only when the
            // window invokes them.
            window = new AgentDashboardWindow(_settingsManager, () => _serviceProvider.GetService<AgentDashboardWebMessageHandler>(), _linkedDashboardMenuContributor, _overviewActivationService, lifecycle, _diagnostics, monitor ?? throw new InvalidOperationException("No display is available for the Agent Dashboard."),
                () => _serviceProvider.GetService<AgentDashboardPopupBridgeSubscription>()!);
        }
        else
        {
            // Width and height come from the injected defaults, while start mode and monitor come
            // from this call; e.g. a resolver start mode of null becomes Maximized, and a null
            // monitor is passed through.
            var options = new DashboardWindowOptions
            {
                Width = _windowOptions.Width,
                Height = _windowOptions.Height,
                StartMode = presentation.StartMode ?? DashboardStartMode.Maximized,
                PreferredMonitor = monitor
            };
            window = new DashboardWindow(options);
        }
        var adapter = new DashboardWebViewAdapter(window.WebView, _desktopSessionManager);
        var host = new DashboardHost(_environmentProvider, adapter, _navigationValidator, _diagnostics);

        // The delegate repeats the host construction above with the same dependencies, so the
        // controller can host content in a web view other than the window's own.
        return new DashboardWindowController(window, host, _userMessageService, _diagnostics, wv => new DashboardHost(_environmentProvider, new DashboardWebViewAdapter(wv, _desktopSessionManager), _navigationValidator, _diagnostics));
    }
}
