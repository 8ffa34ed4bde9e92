/*
 * Hosts a dashboard web page in an app-bar window that docks to a screen edge. The page lives in a
 * Grid of WebView2 "content sessions", each pairing a control with its own message handler, detail
 * flyout and, once its CoreWebView2 is ready, a popup subscription. CoreWebView2 events are traced
 * back to their session by matching the sender. A caller can build a hidden replacement, promote
 * it by swapping z-order and hit testing, then dispose the old control that promotion returns.
 * Dock, monitor and theme choices come from a context menu that is rebuilt on every open, also
 * replaces the browser's menu, and is saved through the settings manager.
 */
using AgentDashboard.DetailFlyout;
using AgentDashboard.LinkedDashboards;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Popups;
using AgentDashboard.Lifecycle;
using AgentDashboard.Preferences;
using AgentDashboard.UserMode.Coordination;
using AgentDashboard.Resources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class AgentDashboardWindow : AppBarWindow, IDashboardWindowView, IRecreatableDashboardWindowView
{
    public event EventHandler? LocationChanged;

    private readonly SettingsManager _settingsManager;
    /// <summary>
    /// The window's own copy, read once in the constructor. Menu check marks and the menu theme
    /// read it, and SaveAgentSettings and OnColorSchemeChanged keep it current.
    /// </summary>
    private readonly Settings _settings;
    private readonly Func<AgentDashboardWebMessageHandler> _webMessageHandlerFactory;
    private readonly AgentDashboardLinkedDashboardMenuContributor _linkedDashboardMenuContributor;
    private readonly IOverviewActivationService _overviewActivationService;
    private readonly IApplicationLifecycle _applicationLifecycle;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly Func<AgentDashboardPopupBridgeSubscription> _popupSubscriptionFactory;
    /// <summary>
    /// Stays null until ConfigureAgentReturn runs; the main-menu item then falls back to the
    /// overview activation service.
    /// </summary>
    private Func<Task>? _returnToOverview;
    /// <summary>
    /// Stays null until ConfigureLinkedDashboard runs; while null, RebuildContextMenu adds no
    /// linked-dashboard items.
    /// </summary>
    private Func<int, Task>? _openLinkedDashboard;
    private bool _disposed;
    /// <summary>
    /// The session whose control sits at z-index 1 and takes input; the WebView property and the
    /// linked-dashboard snapshot both read from it.
    /// </summary>
    private ContentSession _activeContent;
    private readonly Grid _contentRoot = new();
    /// <summary>
    /// Keyed by the WPF control and holds the active session plus any replacement not yet disposed;
    /// DisposeWebView is the only place entries leave.
    /// </summary>
    private readonly Dictionary<WebView2, ContentSession> _contentSessions = new();

    public AgentDashboardWindow(
        SettingsManager settingsManager,
        Func<AgentDashboardWebMessageHandler> webMessageHandlerFactory,
        AgentDashboardLinkedDashboardMenuContributor linkedDashboardMenuContributor,
        IOverviewActivationService overviewActivationService,
        IApplicationLifecycle applicationLifecycle,
        IDashboardLifecycleDiagnostics diagnostics,
        MonitorInfo monitor,
        Func<AgentDashboardPopupBridgeSubscription> popupSubscriptionFactory)
    {
        _settingsManager = settingsManager;
        // Unsubscribed in OnClosed, so the settings manager does not keep a closed window alive
        // through this handler.
        _settingsManager.ColorSchemeChanged += OnColorSchemeChanged;
        _settings = settingsManager.GetSettings();
        _webMessageHandlerFactory = webMessageHandlerFactory;
        _linkedDashboardMenuContributor = linkedDashboardMenuContributor;
        _overviewActivationService = overviewActivationService;
        _applicationLifecycle = applicationLifecycle;
        _diagnostics = diagnostics;
        _popupSubscriptionFactory = popupSubscriptionFactory;

        Title = "Agent Dashboard";
        ShowInTaskbar = false;

        // SetDockMode also saves, so building the window writes the dock mode it just read back to
        // the settings file and sets the docked thickness.
        SetDockMode(_settings.AgentDashboard.DockMode);
        Monitor = monitor;

        Content = _contentRoot;
        // The first session starts active: on top and hit-testable.
        _activeContent = CreateContentSession(isActive: true);

        ContextMenu = new ContextMenu();
        // Rebuilt on every open, so check marks match the current dock, monitor and theme, and
        // linked items use the latest snapshot.
        ContextMenu.Opened += (_, _) => RebuildContextMenu();
    }

    public WebView2 WebView => _activeContent.WebView;

    public string? CurrentMonitorId => MonitorInfo.GetMonitorId(this);

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        LocationChanged?.Invoke(this, e);
    }

    public Task WaitUntilLoadedAsync(CancellationToken cancellationToken = default) =>
        WindowLoading.WhenLoadedAsync(this, cancellationToken);

    public void ConfigureAgentReturn(Func<Task> returnAction)
    {
        _returnToOverview = returnAction;
    }

    public void ConfigureLinkedDashboard(Func<int, Task> openLinkedDashboard)
    {
        _openLinkedDashboard = openLinkedDashboard;
    }

    protected override void OnClosed(EventArgs e)
    {
        _settingsManager.ColorSchemeChanged -= OnColorSchemeChanged;
        base.OnClosed(e);

        // The flag keeps session teardown to a single run. The keys are copied to an array because
        // DisposeWebView removes entries, and removing during enumeration would throw.
        if (!_disposed)
        {
            _disposed = true;
            foreach (var contentWebView in _contentSessions.Keys.ToArray())
            {
                DisposeWebView(contentWebView);
            }
        }
    }

    /// <summary>
    /// Explicit interface members forward straight to the base Window methods.
    /// </summary>
    void IDashboardWindowView.Show() => base.Show();

    void IDashboardWindowView.Activate() => base.Activate();

    void IDashboardWindowView.Close() => base.Close();

    event EventHandler? IDashboardWindowView.Closed
    {
        add => Closed += value;
        remove => Closed -= value;
    }

    /// <summary>
    /// Raised by the settings manager. It updates only the in-memory copy and does not save; a new
    /// ContextMenu with the same rebuild hook replaces the old one.
    /// </summary>
    private void OnColorSchemeChanged(object? sender, ColorSchemeChangedEventArgs args)
    {
        Styling.ApplyApplicationTheme(args.ColorScheme);

        ContextMenu = new ContextMenu();
        ContextMenu.Opened += (_, _) => RebuildContextMenu();

        _settings.AgentDashboard.ColorScheme = args.ColorScheme;

        // Apply to every content session so a replacement WebView created before promotion does not retain stale chrome preferences.
        foreach (var content in _contentSessions.Values)
        {
            if (content.WebView.CoreWebView2 is not null)
            {
                // A numeric cast, so each ColorScheme member depends on having the same underlying
                // value as its CoreWebView2PreferredColorScheme counterpart.
                content.WebView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)args.ColorScheme;
            }
        }
    }

    private void OnInitializationCompleted(
        object? sender,
        CoreWebView2InitializationCompletedEventArgs args)
    {
        // The sender here is the WPF control, not CoreWebView2. An event from a control whose
        // session has already been disposed is ignored.
        if (sender is not WebView2 initializedWebView
            || !_contentSessions.TryGetValue(initializedWebView, out var content))
        {
            return;
        }

        // Detached on the first completion, success or not. On failure the session keeps its null
        // host sender and gets no popup handling.
        initializedWebView.CoreWebView2InitializationCompleted -= OnInitializationCompleted;
        if (!args.IsSuccess || initializedWebView.CoreWebView2 is null)
        {
            return;
        }

        // Replaces the null sender attached in CreateContentSession, so the handler can reach the
        // page only from this point on.
        content.WebMessageHandler.AttachHostMessageSender(
            new CoreWebView2HostMessageSender(initializedWebView.CoreWebView2));
        // Popups of this page reach the popup bridge, which opens a trusted dashboard route.
        content.PopupSource = new CoreWebView2PopupRequestSource(initializedWebView.CoreWebView2);
        // The source exists before the subscription attaches to it, and both exist before any page
        // event handler is wired.
        content.PopupSubscription = _popupSubscriptionFactory();
        content.PopupSubscription.Attach(content.PopupSource);
        initializedWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        initializedWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
        initializedWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        initializedWebView.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // The sender is a CoreWebView2, which FindContent matches; if no session matches, the call
        // is skipped.
        FindContent(sender)?.WebMessageHandler.BeginNavigation(args.NavigationId);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        var content = FindContent(sender);
        // The last argument lets the handler tell a cancelled navigation apart from one that
        // failed.
        content?.WebMessageHandler.CompleteNavigation(
            args.NavigationId,
            content.WebView.Source?.ToString(),
            args.IsSuccess,
            args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled);
    }

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        FindContent(sender)?.WebMessageHandler.HandleMessage(args.Source, args.WebMessageAsJson);
    }

    private void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs args)
    {
        // The deferral stays open until the WPF menu closes. Setting Handled suppresses the
        // browser's own menu, so right-clicking the page shows the window's menu instead.
        var deferral = args.GetDeferral();
        args.Handled = true;

        var menu = ContextMenu;
        if (menu is null)
        {
            deferral.Complete();
            return;
        }

        // The local function captures this menu and deferral, then unhooks itself so the deferral
        // completes once.
        void OnMenuClosed(object? _, RoutedEventArgs __)
        {
            menu.Closed -= OnMenuClosed;
            deferral.Complete();
        }

        menu.Closed += OnMenuClosed;
        menu.IsOpen = true;
    }

    private void SetDockMode(AppBarDockMode mode)
    {
        DockMode = mode;
        // Side docks get a 120-unit-wide bar and top or bottom docks a 60-unit-high one; for
        // example, choosing Right gives 120.
        DockedWidthOrHeight =
            mode == AppBarDockMode.Left || mode == AppBarDockMode.Right
                ? 120
                : 60;

        SaveAgentSettings(agent => agent.DockMode = mode);
    }

    private void SetMonitor(MonitorInfo monitor)
    {
        Monitor = monitor;

        // Only the DeviceId is stored, which is the value the monitor menu compares when setting
        // check marks.
        SaveAgentSettings(agent => agent.PreferredMonitor = monitor.DeviceId);
    }

    /// <summary>
    /// Called from the theme menu. Unlike OnColorSchemeChanged, it saves the choice and closes an
    /// open menu.
    /// </summary>
    private void SetColorScheme(ColorScheme scheme)
    {
        Styling.ApplyApplicationTheme(scheme);

        // Keep every content session (active or transitioning replacement) aligned with the
        // user-selected chrome theme so hidden replacements do not revert to a stale WebView color scheme.
        foreach (var content in _contentSessions.Values)
        {
            if (content.WebView.CoreWebView2 is not null)
            {
                content.WebView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)scheme;
            }
        }

        SaveAgentSettings(agent => agent.ColorScheme = scheme);

        if (ContextMenu is not null)
        {
            ContextMenu.IsOpen = false;
        }
    }

    /// <summary>
    /// Applies the change to this window's copy and to the settings as the file holds them now, and
    /// saves those, so that what others wrote since this window read its copy (such as the startup
    /// dashboards) is kept.
    /// </summary>
    private void SaveAgentSettings(Action<AgentDashboardSettings> update)
    {
        // For example, if another part of the app saved new startup dashboards after this window
        // read _settings, re-reading the file and changing only this field keeps that work while
        // the local copy also updates.
        update(_settings.AgentDashboard);
        var settings = _settingsManager.GetSettings();
        update(settings.AgentDashboard);
        _settingsManager.SaveSettings(settings);
    }

    private void RebuildContextMenu()
    {
        // Only the Opened handler of the current ContextMenu calls this, so the menu is not null
        // here.
        var contextMenu = ContextMenu!;
        contextMenu.Items.Clear();

        contextMenu.Items.Add(BuildDockMenu());
        contextMenu.Items.Add(BuildMonitorMenu());
        contextMenu.Items.Add(BuildColorMenu());

        if (_openLinkedDashboard is not null)
        {
            // Linked items come from the active session's snapshot, never from a hidden
            // replacement.
            _linkedDashboardMenuContributor.AddMenuItems(
                contextMenu,
                _activeContent.WebMessageHandler.Snapshot,
                _openLinkedDashboard);
        }

        var mainMenu = new MenuItem { Header = Strings.main_menu };
        mainMenu.Click += async (_, _) =>
        {
            if (_returnToOverview is not null)
            {
                await _returnToOverview();
            }
            else
            {
                // Without a configured return action, the overview is activated directly, bound to
                // the application's shutdown token.
                await _overviewActivationService.ActivateAsync(_applicationLifecycle.ShutdownToken);
            }
        };

        contextMenu.Items.Add(mainMenu);

        var exitMenu = new MenuItem { Header = Strings.exit };
        exitMenu.Click += async (_, _) =>
        {
            await _applicationLifecycle.RequestShutdownAsync(_ =>
            {
                // Inside the shutdown request, the first MainWindow is closed for shutdown; if
                // none exists, nothing is closed and the callback still completes.
                var root = Application.Current.Windows
                    .OfType<MainWindow>()
                    .FirstOrDefault();

                root?.CloseForApplicationShutdown();
                return Task.CompletedTask;
            });
        };

        contextMenu.Items.Add(exitMenu);
        // The menu theme follows the window's in-memory color scheme.
        ContextMenuTheme.Apply(contextMenu, _settings.AgentDashboard.ColorScheme);
    }

    private MenuItem BuildDockMenu()
    {
        var root = new MenuItem { Header = Strings.position };

        AddDockItem(root, Strings.position_top, AppBarDockMode.Top);
        AddDockItem(root, Strings.position_bottom, AppBarDockMode.Bottom);
        AddDockItem(root, Strings.position_left, AppBarDockMode.Left);
        AddDockItem(root, Strings.position_right, AppBarDockMode.Right);

        return root;
    }

    private void AddDockItem(
        MenuItem root,
        string header,
        AppBarDockMode mode)
    {
        var item = new MenuItem
        {
            Header = header,
            IsCheckable = true,
            IsChecked = DockMode == mode
        };

        item.Click += (_, _) => SetDockMode(mode);

        root.Items.Add(item);
    }

    private MenuItem BuildMonitorMenu()
    {
        var root = new MenuItem { Header = Strings.display };

        // Monitors are ordered left to right, then top to bottom; a screen at left 0 comes before
        // one at left 1920, and two at the same left are ordered by top.
        foreach (var monitor in MonitorInfo.GetAllMonitors()
                     .OrderBy(m => m.ViewportBounds.Left)
                     .ThenBy(m => m.ViewportBounds.Top))
        {
            var item = new MenuItem
            {
                Header = monitor.DeviceId,
                IsCheckable = true,
                IsChecked = Monitor?.DeviceId == monitor.DeviceId
            };

            item.Click += (_, _) => SetMonitor(monitor);

            root.Items.Add(item);
        }

        return root;
    }

    private MenuItem BuildColorMenu()
    {
        var root = new MenuItem { Header = Strings.app_theme };

        AddColorItem(root, Strings.app_theme_auto, ColorScheme.Auto);
        AddColorItem(root, Strings.app_theme_light, ColorScheme.Light);
        AddColorItem(root, Strings.app_theme_dark, ColorScheme.Dark);

        return root;
    }

    private void AddColorItem(
        MenuItem root,
        string header,
        ColorScheme scheme)
    {
        var item = new MenuItem
        {
            Header = header,
            IsCheckable = true,
            IsChecked = _settings.AgentDashboard.ColorScheme == scheme
        };

        item.Click += (_, _) => SetColorScheme(scheme);

        root.Items.Add(item);
    }


    /// <summary>
    /// The new control goes into the Grid at z-index 0 without hit testing, so it can load behind
    /// the active page; the caller must later promote or dispose it.
    /// </summary>
    public WebView2 CreateReplacementWebView()
    {
        return CreateContentSession(isActive: false).WebView;
    }

    public WebView2 PromoteReplacementWebView(WebView2 replacement)
    {
        // Throws for a control that this window did not create, that was already disposed, or that
        // is already active.
        if (!_contentSessions.TryGetValue(replacement, out var replacementContent)
            || replacementContent == _activeContent)
        {
            throw new InvalidOperationException("The replacement WebView is not available.");
        }

        // The old control stays in the Grid and in _contentSessions at z-index 0; the caller gets
        // it back and must pass it to DisposeWebView.
        var oldWebView = _activeContent.WebView;
        oldWebView.IsHitTestVisible = false;
        replacement.IsHitTestVisible = true;
        Panel.SetZIndex(oldWebView, 0);
        Panel.SetZIndex(replacement, 1);
        _activeContent = replacementContent;
        return oldWebView;
    }

    public void DisposeWebView(WebView2 webView)
    {
        // A control that is unknown or already removed is ignored, so a second call does nothing.
        if (!_contentSessions.Remove(webView, out var content))
        {
            return;
        }

        _contentRoot.Children.Remove(webView);
        webView.CoreWebView2InitializationCompleted -= OnInitializationCompleted;
        // The subscription is disposed before the popup source it was attached to.
        content.PopupSubscription?.Dispose();
        // Reaching CoreWebView2 or disposing the source can throw ObjectDisposedException. It is
        // caught so the handler, flyout and control below are still disposed.
        try
        {
            content.PopupSource?.Dispose();
            if (webView.CoreWebView2 is not null)
            {
                webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                webView.CoreWebView2.ContextMenuRequested -= OnContextMenuRequested;
            }
        }
        catch (ObjectDisposedException)
        {
        }

        content.WebMessageHandler.Dispose();
        content.DetailFlyout.Dispose();
        webView.Dispose();
    }

    /// <summary>
    /// Builds a control, its handler and its flyout, registers them together, and hooks
    /// initialization. The popup parts are added later in OnInitializationCompleted.
    /// </summary>
    private ContentSession CreateContentSession(bool isActive)
    {
        var webView = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = isActive
        };
        Panel.SetZIndex(webView, isActive ? 1 : 0);

        var handler = _webMessageHandlerFactory();
        // The flyout reads dock mode and monitor through delegates, so it sees later changes
        // without being rebuilt.
        var detailFlyout = new AgentDashboardDetailFlyoutManager(this, webView, () => DockMode, () => Monitor);
        // Pin changes in the flyout are published back to the page through this session's handler.
        detailFlyout.PinStateChanged += (_, args) => handler.PublishDetailPinState(args.RequestId, args.IsPinned);
        handler.AttachDetailSink(detailFlyout);
        handler.AttachHostMessageSender(null);
        var content = new ContentSession(webView, handler, detailFlyout);
        _contentSessions.Add(webView, content);

        // Subscribed before the control enters the visual tree, which is where it starts
        // initializing.
        webView.CoreWebView2InitializationCompleted += OnInitializationCompleted;
        _contentRoot.Children.Add(webView);
        return content;
    }

    /// <summary>
    /// The sender of CoreWebView2 events is the core object, so this does a linear search on that;
    /// it returns null when no live session owns it.
    /// </summary>
    private ContentSession? FindContent(object? coreWebView)
    {
        return _contentSessions.Values.FirstOrDefault(content => content.WebView.CoreWebView2 == coreWebView);
    }

    /// <summary>
    /// The popup properties are mutable because they stay null until this session's CoreWebView2
    /// finishes initializing.
    /// </summary>
    private sealed record ContentSession(
        WebView2 WebView,
        AgentDashboardWebMessageHandler WebMessageHandler,
        AgentDashboardDetailFlyoutManager DetailFlyout)
    {
        public CoreWebView2PopupRequestSource? PopupSource { get; set; }
        public AgentDashboardPopupBridgeSubscription? PopupSubscription { get; set; }
    }
}
