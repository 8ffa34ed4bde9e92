/*
 * Hosts the dashboard overview in a WebView2 control and switches it between a signed-out sign-in
 * panel and the authenticated web page. On first render the browser is initialized and a session
 * restore is attempted. That leads either to the sign-in panel or to attaching the session and
 * navigating to the overview URL, built from configuration plus the current tenant. While signed
 * in, navigation handlers limit where the page may go and report progress to the authentication
 * observer and the bridge session. When a load is accepted as ready, they post ready, open-window
 * and settings-capability messages to the page. Page messages become dashboard-open or
 * settings-open requests, whose results are posted back only while the bridge generation is
 * unchanged. A user close becomes a controlled application shutdown, which closes the window from
 * a lifecycle callback.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AgentDashboard.Authentication;
using AgentDashboard.Authentication.Oidc;
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Diagnostics;
using AgentDashboard.Bootstrap.Restoration;
using AgentDashboard.Lifecycle;
using AgentDashboard.NativeSettings;
using AgentDashboard.Preferences;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using AgentDashboard.UserMode.Coordination;
using AgentDashboard.UserMode.OverviewBridge;
using AgentDashboard.UserMode.SettingsBridge;
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.WebView;

namespace AgentDashboard
{
    public partial class MainWindow : Window, IActivatable
    {
        /// <summary>
        /// Upper bound for one interactive sign-in. SignInClick links it with the shutdown token,
        /// so whichever comes first cancels the attempt.
        /// </summary>
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// HTTPS hosts accepted as the current page when an HTTPS navigation leaves a page the
        /// classifier does not report as awaiting web authentication. Host matching ignores case.
        /// </summary>
        private static readonly HashSet<string> ExternalAuthenticationHosts =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "login.microsoftonline.com",
                "login.microsoft.com",
                "login.windows.net",
                "accounts.google.com",
                "login.live.com",
                "account.live.com"
            };

        private readonly IConfiguration _configuration;
        private readonly NavigationService _navigationService;
        private readonly SettingsManager _settingsManager;
        private readonly Settings _settings;
        private readonly IWebViewEnvironmentProvider _webViewEnvironmentProvider;
        private readonly AuthenticationNavigationObserver _authenticationObserver;
        private readonly IAuthenticationRuntimeReadinessClassifier _readinessClassifier;
        private readonly DashboardOverviewReadinessPolicy _overviewReadinessPolicy;

        /// <summary>
        /// Tracks which overview document and generation page messages belong to. It is invalidated
        /// whenever the session or the browser process is lost.
        /// </summary>
        private readonly DashboardOverviewBridgeSession _overviewBridgeSession;
        private readonly IDashboardRouteFactory _dashboardRouteFactory;
        private readonly IDashboardOpenCommandSink _dashboardOpenCommandSink;
        private readonly IDashboardWindowSnapshotSource _dashboardWindowSnapshotSource;
        private readonly IUserModeCoordinator _userModeCoordinator;
        private readonly IOverviewActivationService _overviewActivationService;
        private readonly IApplicationLifecycle _applicationLifecycle;
        private readonly IStartupDashboardRestorationCoordinator _restorationCoordinator;
        private readonly IDashboardLifecycleDiagnostics _diagnostics;
        private readonly IApplicationUserMessageService _userMessageService;
        private readonly ISettingsWindowService _settingsWindowService;
        private readonly DesktopSessionManager _desktopSessionManager;
        private readonly IOidcSessionManager _oidcSessionManager;
        /// <summary>
        /// Cancels the current round of settings-capability messages. Each
        /// PublishSettingsCapabilityAsync call replaces it and clears it when finished, so a
        /// non-null value means a round may still be running.
        /// </summary>
        private CancellationTokenSource _settingsCapabilityPublicationCts;
        /// <summary>
        /// Decides whether a browser process failure is handled at all, given both shutdown flags.
        /// </summary>
        private readonly WebViewProcessFailureGate _processFailureGate = new();
        /// <summary>
        /// Guards SignInClick against overlapping sign-in attempts while one is still awaiting.
        /// </summary>
        private bool _isSigningIn;
        /// <summary>
        /// Starts true, so the navigation handlers cancel or ignore everything until
        /// ShowAuthenticatedViewAsync clears it. ShowSignedOut sets it again.
        /// </summary>
        private bool _isSignedOut = true;
        /// <summary>
        /// While false, OnClosing cancels a close of the current navigation window and starts a
        /// controlled shutdown instead.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Set once a shutdown path has begun, so OnClosing and process failures do not start a
        /// second one.
        /// </summary>
        private bool _shutdownRequested;

        /// <summary>
        /// Overview address the web view is sent to. It is rebuilt wherever the tenant may have
        /// changed.
        /// </summary>
        public string Url { get; private set; }

        public MainWindow(IConfiguration configuration,
            NavigationService navigationService,
            SettingsManager settingsManager,
            IWebViewEnvironmentProvider webViewEnvironmentProvider,
            IAuthenticationManager authenticationManager,
            IAuthenticationRuntimeReadinessClassifier readinessClassifier,
            DashboardOverviewReadinessPolicy overviewReadinessPolicy,
            DashboardOverviewBridgeSession overviewBridgeSession,
            IDashboardRouteFactory dashboardRouteFactory,
            IDashboardOpenCommandSink dashboardOpenCommandSink,
            IDashboardWindowSnapshotSource dashboardWindowSnapshotSource,
            IUserModeCoordinator userModeCoordinator,
            IOverviewActivationService overviewActivationService,
            IApplicationLifecycle applicationLifecycle,
            IStartupDashboardRestorationCoordinator restorationCoordinator,
            IDashboardLifecycleDiagnostics diagnostics,
            IApplicationUserMessageService userMessageService,
            ISettingsWindowService settingsWindowService,
            DesktopSessionManager desktopSessionManager,
            IOidcSessionManager oidcSessionManager)
        {
            _configuration = configuration;
            _navigationService = navigationService;
            _settingsManager = settingsManager;
            // Removed again in OnClosed, like the other event subscriptions made in this
            // constructor.
            _settingsManager.ColorSchemeChanged += OnColorSchemeChanged;
            _webViewEnvironmentProvider = webViewEnvironmentProvider;
            // The observer is created for this window and disposed in OnClosed.
            _authenticationObserver = authenticationManager.CreateObserver();
            _readinessClassifier = readinessClassifier;
            _overviewReadinessPolicy = overviewReadinessPolicy;
            _overviewBridgeSession = overviewBridgeSession;
            _dashboardRouteFactory = dashboardRouteFactory;
            _dashboardOpenCommandSink = dashboardOpenCommandSink;
            _dashboardWindowSnapshotSource = dashboardWindowSnapshotSource;
            _dashboardWindowSnapshotSource.OpenWindowsChanged += OnOpenWindowsChanged;
            _userModeCoordinator = userModeCoordinator;
            _overviewActivationService = overviewActivationService;
            _applicationLifecycle = applicationLifecycle;
            _restorationCoordinator = restorationCoordinator;
            _diagnostics = diagnostics;
            _userMessageService = userMessageService;
            _settingsWindowService = settingsWindowService;
            _desktopSessionManager = desktopSessionManager;
            _desktopSessionManager.SignedOut += OnDesktopSessionSignedOut;
            _oidcSessionManager = oidcSessionManager;
            // Settings are loaded and written straight back before the theme and the overview URL
            // are derived from them.
            _settings = _settingsManager.GetSettings();
            _settingsManager.SaveSettings(_settings);
            Styling.ApplyApplicationTheme(_settings.AgentDashboard.ColorScheme);
            // At construction the tenant may still be null, in which case Url has no tenant query.
            Url = BuildOverviewUrl();
            InitializeComponent();
            // The window registers for activation and reports the overview as available before any
            // page has loaded. The navigation handlers later switch this between unavailable and
            // available.
            _overviewActivationService.Attach(this);
            _restorationCoordinator.NotifyOverviewAvailable();
            // Fully transparent default background, paired with the body background script in
            // CoreWebView2OnDOMContentLoaded for trusted overview routes.
            webView.DefaultBackgroundColor = Color.FromArgb(0, 0, 0, 0);
            // CoreWebView2 exists only after initialization completes, so its settings and event
            // handlers are wired here rather than directly in the constructor.
            webView.CoreWebView2InitializationCompleted +=
                (_, _) =>
                {
                    // The stored color scheme value is cast straight to the WebView2 enum, so both
                    // enums must share numeric values.
                    webView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)_settings.AgentDashboard.ColorScheme;
                    webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                    webView.CoreWebView2.NavigationStarting += CoreWebView2OnNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted += CoreWebView2OnNavigationCompleted;
                    webView.CoreWebView2.WebMessageReceived += CoreWebView2OnWebMessageReceived;
                    webView.CoreWebView2.SourceChanged += CoreWebView2OnSourceChanged;
                    webView.CoreWebView2.DOMContentLoaded += CoreWebView2OnDOMContentLoaded;
                    webView.CoreWebView2.NewWindowRequested += CoreWebView2OnNewWindowRequested;
                    webView.CoreWebView2.ContextMenuRequested += CoreWebView2OnContextMenuRequested;
                    webView.CoreWebView2.ProcessFailed += CoreWebView2OnProcessFailed;
                };
        }

        /// <summary>
        /// Async void override: every exception is caught below, so none escapes to the dispatcher.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            try
            {
                // The browser is initialized with the provided environment before any session
                // restore, because a restored session is attached to this web view.
                var environment = await _webViewEnvironmentProvider.GetEnvironmentAsync();
                await webView.EnsureCoreWebView2Async(environment);
                _authenticationObserver.AcquireOwnership();
                // A null restore result means no session, so the sign-in panel is shown. Otherwise
                // the session is attached and the overview loaded, cancelled only by application
                // shutdown.
                if (await _oidcSessionManager.TryRestoreSessionAsync(_applicationLifecycle.ShutdownToken) == null)
                {
                    ShowSignedOut();
                    return;
                }
                await ShowAuthenticatedViewAsync(_applicationLifecycle.ShutdownToken);
            }
            catch (Exception ex)
            {
                // Any startup failure is reported under a correlation id that is also shown to the
                // user. Then the window closes; _allowClose is set first so OnClosing does not
                // turn this close into a controlled shutdown.
                var correlationId = _diagnostics.CreateCorrelationId();
                _diagnostics.Report(
                    AppErrorCatalog.AgentDashboardWebViewFailure(
                        nameof(MainWindow),
                        nameof(OnContentRendered),
                        correlationId,
                        ex));
                _userMessageService.Show(AppErrorCatalog.AgentDashboardWebViewFailureMessage(correlationId));
                _allowClose = true;
                Close();
            }
        }

        /// <summary>
        /// Brings the window forward and reconciles it with the session; args is not read. Example:
        /// signed in but tenant now null switches to signed out first, and signed out with a tenant
        /// and a ready browser shows the authenticated view and returns.
        /// </summary>
        public async Task ActivateAsync(params object[] args)
        {
            if (!_isSignedOut && _oidcSessionManager.CurrentTenant == null)
            {
                ShowSignedOut();
            }

            if (_isSignedOut && _oidcSessionManager.CurrentTenant != null && IsLoaded && webView.CoreWebView2 != null)
            {
                await ShowAuthenticatedViewAsync(_applicationLifecycle.ShutdownToken);
                return;
            }

            // Still signed out: only restore and focus the window, leaving the sign-in panel as it
            // is.
            if (_isSignedOut)
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                if (!IsVisible)
                {
                    Show();
                }

                Activate();
                return;
            }

            // Signed in: rebuild Url, so a changed tenant leads to a fresh navigation below.
            Url = BuildOverviewUrl();

            _authenticationObserver.AcquireOwnership();
            // Three cases. If the browser is not ready, the observer is only told to wait. If the
            // page is on another address, it navigates to Url. If already on Url, success is
            // reported at once, since no NavigationCompleted will arrive; the ordinal comparison
            // treats any difference in case or escaping as another address.
            if (!IsLoaded || webView.CoreWebView2 == null)
            {
                _authenticationObserver.MarkAwaitingWebAuthentication();
            }
            else if (!string.Equals(webView.Source?.ToString(), Url, StringComparison.Ordinal))
            {
                _authenticationObserver.MarkAwaitingWebAuthentication();
                webView.CoreWebView2.Navigate(Url);
            }
            else
            {
                _authenticationObserver.ReportNavigationCompleted(webView.Source?.ToString(), isSuccess: true, isCancelled: false);
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            if (!IsVisible)
            {
                Show();
            }

            Activate();
        }

        /// <summary>
        /// Setting both flags before Close lets OnClosing pass straight to the base class and keeps
        /// other shutdown paths from starting.
        /// </summary>
        public void CloseForApplicationShutdown()
        {
            _shutdownRequested = true;
            _allowClose = true;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Only the window that NavigationService reports as current is protected; any other
            // instance closes normally.
            if (!_allowClose && _navigationService.CurrentWindow == this)
            {
                e.Cancel = true;
                if (!_shutdownRequested)
                {
                    _shutdownRequested = true;
                    // The close is cancelled here. BeginControlledShutdownAsync closes the window
                    // later through the lifecycle callback, after setting _allowClose.
                    _ = BeginControlledShutdownAsync();
                }

                return;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops any settings-capability retry loop before the bridge session it posts through
            // is disposed.
            _settingsCapabilityPublicationCts?.Cancel();
            _settingsManager.ColorSchemeChanged -= OnColorSchemeChanged;
            _dashboardWindowSnapshotSource.OpenWindowsChanged -= OnOpenWindowsChanged;
            _desktopSessionManager.SignedOut -= OnDesktopSessionSignedOut;
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.ProcessFailed -= CoreWebView2OnProcessFailed;
            }

            _overviewBridgeSession.Dispose();
            _authenticationObserver.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// ShowSignedOut touches UI elements, so it is always queued on the dispatcher regardless
        /// of which thread raised the event.
        /// </summary>
        private void OnDesktopSessionSignedOut(object sender, EventArgs args)
        {
            _ = Dispatcher.InvokeAsync(
                () => ShowSignedOut());
        }

        /// <summary>
        /// Async void button handler. All exceptions are caught inside, and _isSigningIn rejects
        /// clicks while an attempt is running.
        /// </summary>
        private async void SignInClick(object sender, RoutedEventArgs args)
        {
            if (_isSigningIn)
            {
                return;
            }

            // The linked source cancels on application shutdown or after SignInTimeout, whichever
            // comes first, and is disposed once the attempt settles.
            using (var signInCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _applicationLifecycle.ShutdownToken))
            {
                signInCancellation.CancelAfter(SignInTimeout);

                _isSigningIn = true;
                signInButton.IsEnabled = false;
                signInButton.Visibility = Visibility.Collapsed;
                signInProgress.Visibility = Visibility.Visible;
                signInError.Visibility = Visibility.Collapsed;
                signInStatus.Text = "Complete sign-in in your browser.";
                _authenticationObserver.MarkAwaitingWebAuthentication();

                try
                {
                    // Once GetTenantAsync returns, the session is attached and the overview opened
                    // under the same timeout token.
                    await _oidcSessionManager.GetTenantAsync(signInCancellation.Token);
                    await ShowAuthenticatedViewAsync(signInCancellation.Token);
                }
                catch (OperationCanceledException) when (_applicationLifecycle.IsShutdownRequested)
                {
                }
                catch (Exception) when (signInCancellation.IsCancellationRequested)
                {
                    // The catch order matters. A cancel during shutdown is swallowed, any failure
                    // after the linked token fired counts as a timeout, and only other failures
                    // get the generic message.
                    ShowSignedOut("Sign-in timed out. Please try again.");
                }
                catch (Exception)
                {
                    ShowSignedOut("Sign-in was not completed. Please try again.");
                }
                finally
                {
                    // On success _isSignedOut is false and the panel is hidden, so the button is
                    // restored only for a window still signed out outside shutdown.
                    _isSigningIn = false;
                    if (_isSignedOut && !_applicationLifecycle.IsShutdownRequested)
                    {
                        signInProgress.Visibility = Visibility.Collapsed;
                        signInButton.Visibility = Visibility.Visible;
                        signInButton.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// The session is attached before any UI change, so if AttachAsync throws the window stays
        /// signed out. Afterwards Url includes the tenant.
        /// </summary>
        private async Task ShowAuthenticatedViewAsync(CancellationToken cancellationToken)
        {
            await _desktopSessionManager.AttachAsync(webView, cancellationToken);
            Url = BuildOverviewUrl();
            _isSignedOut = false;
            signInView.Visibility = Visibility.Collapsed;
            errorMessage.Visibility = Visibility.Hidden;
            webView.Visibility = Visibility.Visible;
            // The observer is told to wait before navigating, so the following NavigationCompleted
            // report is matched against that state.
            _authenticationObserver.MarkAwaitingWebAuthentication();
            webView.CoreWebView2.Navigate(Url);
        }

        /// <summary>
        /// The observer, bridge session, restoration and settings window are all told the session
        /// is gone before the sign-in panel is shown. A null error hides the error text; any other
        /// value, even empty, makes it visible.
        /// </summary>
        private void ShowSignedOut(string error = null)
        {
            _isSignedOut = true;
            _authenticationObserver.AcquireOwnership();
            _authenticationObserver.MarkSignedOut();
            _overviewBridgeSession.Invalidate();
            _restorationCoordinator.NotifyOverviewUnavailable();
            // Closing the settings window is started but not awaited.
            _ = _settingsWindowService.CloseForSessionInvalidationAsync();
            webView.Visibility = Visibility.Collapsed;
            errorMessage.Visibility = Visibility.Hidden;
            signInView.Visibility = Visibility.Visible;
            signInProgress.Visibility = Visibility.Collapsed;
            signInButton.Visibility = Visibility.Visible;
            signInButton.IsEnabled = true;
            signInStatus.Text = "Sign in to view your dashboards.";
            signInError.Text = error ?? string.Empty;
            signInError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            // Blanking the page drops the signed-in content. The check skips a redundant
            // navigation, and about:blank is the only address NavigationStarting lets through
            // while signed out.
            if (webView.CoreWebView2 != null &&
                !string.Equals(
                    webView.Source?.ToString(),
                    "about:blank",
                    StringComparison.OrdinalIgnoreCase))
            {
                webView.CoreWebView2.Navigate("about:blank");
            }
        }

        /// <summary>
        /// Applies the new scheme to the WPF theme, to the cached settings copy and, once it
        /// exists, to the browser profile.
        /// </summary>
        private void OnColorSchemeChanged(object sender, ColorSchemeChangedEventArgs args)
        {
            Styling.ApplyApplicationTheme(args.ColorScheme);
            _settings.AgentDashboard.ColorScheme = args.ColorScheme;
            if (webView.CoreWebView2 != null)
            {
                webView.CoreWebView2.Profile.PreferredColorScheme = (CoreWebView2PreferredColorScheme)args.ColorScheme;
            }
        }

        /// <summary>
        /// While signed out, every navigation except about:blank is cancelled. While signed in,
        /// each one marks the overview unavailable, stops capability publication and opens a bridge
        /// navigation keyed by its id. A target that is not allowed is then cancelled and the
        /// bridge invalidated.
        /// </summary>
        private void CoreWebView2OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (_isSignedOut)
            {
                args.Cancel = !string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase);
                return;
            }

            _restorationCoordinator.NotifyOverviewUnavailable();
            _settingsCapabilityPublicationCts?.Cancel();
            _overviewBridgeSession.BeginNavigation(args.NavigationId);
            if (!IsAllowedOverviewNavigation(args.Uri))
            {
                args.Cancel = true;
                _overviewBridgeSession.Invalidate();
                _ = _settingsWindowService.CloseForSessionInvalidationAsync();
                _diagnostics.Trace("OverviewNavigationRejected");
            }
        }

        private async void CoreWebView2OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (_isSignedOut)
            {
                return;
            }

            var uriString = webView.Source?.ToString();
            // Cancellation is reported to the observer and the bridge as a WebErrorStatus of
            // OperationCanceled.
            _authenticationObserver.ReportNavigationCompleted(
                uriString,
                args.IsSuccess,
                args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled);

            // A true result means the bridge accepted this navigation as a ready overview. Only
            // then are the ready message, open-window snapshot and settings capability published
            // and restoration told the overview is ready.
            if (_overviewBridgeSession.CompleteNavigation(
                    args.NavigationId,
                    uriString,
                    args.IsSuccess,
                    args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled))
            {
                PostOverviewMessage(_overviewBridgeSession.CreateReadyMessage());
                PostOpenWindowsSnapshot();
                _ = PublishSettingsCapabilityAsync(_overviewBridgeSession.Generation);
                _restorationCoordinator.NotifyOverviewAvailable();
                _restorationCoordinator.NotifyOverviewReadyAsync();
                errorMessage.Visibility = Visibility.Hidden;
                return;
            }

            // A failed load the bridge did not accept shows the error banner and retries Url after
            // 5 seconds unless shutdown began meanwhile. Each failure schedules its own retry, so
            // repeated failures retry every 5 seconds.
            if (!args.IsSuccess)
            {
                _restorationCoordinator.NotifyOverviewUnavailable();
                errorMessage.Visibility = Visibility.Visible;
                await Task.Delay(5000);
                if (!_applicationLifecycle.IsShutdownRequested)
                {
                    webView.CoreWebView2.Navigate(Url);
                }

                return;
            }

            // A successful load the bridge does not treat as ready keeps the overview unavailable
            // and hides the banner.
            _restorationCoordinator.NotifyOverviewUnavailable();
            errorMessage.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Page messages are tried as settings-open requests first, then as dashboard-open
        /// requests; a message neither accepts is ignored. Whether full user mode is active outside
        /// shutdown is computed once and passed to both.
        /// </summary>
        private async void CoreWebView2OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            var userModeActive = !_applicationLifecycle.IsShutdownRequested &&
                _userModeCoordinator.IsFullUserModeActive;

            if (_overviewBridgeSession.TryPrepareSettingsOpen(
                    args.Source,
                    webView.Source?.ToString(),
                    args.WebMessageAsJson,
                    userModeActive,
                    out var settingsRequest,
                    out var immediateSettingsResponse))
            {
                // An immediate response answers the page without opening anything.
                if (immediateSettingsResponse != null)
                {
                    PostOverviewMessage(immediateSettingsResponse);
                    return;
                }

                if (settingsRequest != null)
                {
                    // Generation is captured before awaiting. If the page navigated meanwhile, the
                    // result is dropped instead of being posted into the new document.
                    var settingsGeneration = _overviewBridgeSession.Generation;
                    DesktopSettingsOpenOutcome settingsOutcome;
                    try
                    {
                        settingsOutcome = await _settingsWindowService.OpenOrActivateAsync(this)
                            ? DesktopSettingsOpenOutcome.Opened
                            : DesktopSettingsOpenOutcome.Failed;
                    }
                    catch (Exception ex)
                    {
                        settingsOutcome = DesktopSettingsOpenOutcome.Failed;
                        _diagnostics.Trace("SettingsWindowCreationFailed", exception: ex);
                    }

                    if (_overviewBridgeSession.IsCurrentGeneration(settingsGeneration))
                    {
                        PostOverviewMessage(
                            _overviewBridgeSession.CompleteSettings(
                                settingsRequest,
                                settingsOutcome,
                                settingsGeneration));
                    }
                }

                return;
            }

            if (!_overviewBridgeSession.TryPrepareOpen(
                    args.Source,
                    webView.Source?.ToString(),
                    args.WebMessageAsJson,
                    userModeActive,
                    _dashboardRouteFactory,
                    out var request,
                    out var routeUri,
                    out var immediateResponse))
            {
                return;
            }

            if (immediateResponse != null)
            {
                PostOverviewMessage(immediateResponse);
                return;
            }

            // Both values are needed to submit; a prepared message without them gets no reply.
            if (request == null || routeUri == null)
            {
                return;
            }

            var requestGeneration = _overviewBridgeSession.Generation;
            DashboardOverviewOpenOutcome outcome;
            try
            {
                outcome = await _dashboardOpenCommandSink.SubmitAsync(
                    request,
                    routeUri,
                    _applicationLifecycle.ShutdownToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled submit is reported to the page as Rejected. Any other exception
                // becomes Failed and is traced with the dashboard id.
                outcome = DashboardOverviewOpenOutcome.Rejected;
            }
            catch (Exception ex)
            {
                outcome = DashboardOverviewOpenOutcome.Failed;
                _diagnostics.Trace("OverviewOpenCommandFailed", request.WindowKey.DashboardId, exception: ex);
            }

            if (!_overviewBridgeSession.IsCurrentGeneration(requestGeneration))
            {
                _diagnostics.Trace(
                    "OverviewOpenResultDroppedForStaleGeneration",
                    request.WindowKey.DashboardId);
                return;
            }

            PostOverviewMessage(_overviewBridgeSession.Complete(request, outcome, requestGeneration));
        }

        /// <summary>
        /// When the document address moves to a page on the configured service origin that is not
        /// an allowed overview document route, the view is sent back to Url. Pages on other origins
        /// are left to the NavigationStarting checks.
        /// </summary>
        private void CoreWebView2OnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs args)
        {
            if (_isSignedOut)
            {
                return;
            }

            var uriString = webView.Source?.ToString();
            if (IsSameServiceOrigin(uriString) &&
                !IsAllowedOverviewDocumentRoute(uriString))
            {
                webView.CoreWebView2.Navigate(Url);
            }
        }

        /// <summary>
        /// True for a trusted overview route, or for a page classified as awaiting web
        /// authentication or as runtime ready.
        /// </summary>
        private bool IsAllowedOverviewDocumentRoute(string uriString)
        {
            return _overviewReadinessPolicy.IsTrustedOverviewRoute(uriString) ||
                _readinessClassifier.Classify(uriString) ==
                AuthenticationNavigationOutcome.AwaitingWebAuthentication ||
                _readinessClassifier.Classify(uriString) ==
                AuthenticationNavigationOutcome.AgentDashboardRuntimeReady;
        }

        private bool IsSameServiceOrigin(string uriString)
        {
            if (!Uri.TryCreate(uriString, UriKind.Absolute, out var candidate) ||
                !Uri.TryCreate(_configuration["ElribexConnectUrl"], UriKind.Absolute, out var service))
            {
                return false;
            }

            return string.Equals(candidate.Scheme, service.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Host, service.Host, StringComparison.OrdinalIgnoreCase) &&
                GetEffectivePort(candidate) == GetEffectivePort(service);
        }

        /// <summary>
        /// An explicit port is used as is. With a default port, https maps to 443 and any other
        /// scheme to 80.
        /// </summary>
        private static int GetEffectivePort(Uri uri)
        {
            if (!uri.IsDefaultPort)
            {
                return uri.Port;
            }

            return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80;
        }

        /// <summary>
        /// If the gate lets this failure through, the overview and bridge are invalidated and the
        /// settings window closed. The failure is then reported under a correlation id shown to the
        /// user, and a controlled shutdown starts. Setting _shutdownRequested first keeps OnClosing
        /// from starting a second one.
        /// </summary>
        private void CoreWebView2OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (!_processFailureGate.TryHandle(_shutdownRequested, _applicationLifecycle.IsShutdownRequested))
            {
                return;
            }

            _restorationCoordinator.NotifyOverviewUnavailable();
            _overviewBridgeSession.Invalidate();
            _ = _settingsWindowService.CloseForSessionInvalidationAsync();
            var correlationId = _diagnostics.CreateCorrelationId();
            _diagnostics.Report(
                AppErrorCatalog.AgentDashboardWebViewFailure(
                    nameof(MainWindow),
                    "ProcessFailed",
                    correlationId,
                    new InvalidOperationException("The embedded browser process failed.")));
            _userMessageService.Show(AppErrorCatalog.AgentDashboardWebViewFailureMessage(correlationId));
            _shutdownRequested = true;
            _ = BeginControlledShutdownAsync();
        }

        /// <summary>
        /// Snapshot changes can be raised from any thread. Posting happens on the dispatcher:
        /// directly when already on it, otherwise queued.
        /// </summary>
        private void OnOpenWindowsChanged(object sender, EventArgs args)
        {
            if (Dispatcher.CheckAccess())
            {
                PostOpenWindowsSnapshot();
                return;
            }

            _ = Dispatcher.InvokeAsync(PostOpenWindowsSnapshot);
        }

        /// <summary>
        /// Snapshots are sent only once the bridge is ready, outside shutdown and in full user
        /// mode. Earlier changes are not queued, but a ready navigation posts a fresh snapshot
        /// anyway.
        /// </summary>
        private void PostOpenWindowsSnapshot()
        {
            if (!_overviewBridgeSession.IsReady || _applicationLifecycle.IsShutdownRequested ||
                !_userModeCoordinator.IsFullUserModeActive)
            {
                return;
            }

            PostOverviewMessage(
                DashboardOverviewOpenWindowsSnapshotMessage.Create(
                    _dashboardWindowSnapshotSource.GetOpenWindowsSnapshot()));
        }

        /// <summary>
        /// Only trusted overview routes get a transparent body, letting the transparent default
        /// background show through. The script result is not used.
        /// </summary>
        private async void CoreWebView2OnDOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs args)
        {
            if (_overviewReadinessPolicy.IsTrustedOverviewRoute(webView.Source?.ToString()))
            {
                await webView.ExecuteScriptAsync(
                    "document.querySelector('body').style.backgroundColor='transparent';");
            }
        }

        /// <summary>
        /// Every popup request is marked handled without supplying a new window, so no window
        /// opens. The deferral completes when disposed at method end.
        /// </summary>
        private void CoreWebView2OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            using var deferral = args.GetDeferral();
            args.Handled = true;
            _diagnostics.Trace("OverviewPopupRejected");
        }

        /// <summary>
        /// Marking the request handled suppresses the browser's own menu; the deferral completes on
        /// return.
        /// </summary>
        private void CoreWebView2OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs args)
        {
            using var deferral = args.GetDeferral();

            args.Handled = true;

            // Create an empty menu to prevent fallback to a default menu
            var emptyMenu = new ContextMenu();

            emptyMenu.IsOpen = true;
        }

        /// <summary>
        /// Allowed targets are trusted overview routes, pages classified as awaiting web
        /// authentication, and some HTTPS addresses. For HTTPS the current page decides: if it
        /// awaits web authentication, any HTTPS target passes, otherwise it must be on a listed
        /// sign-in host. Example: from a listed sign-in host, an HTTPS redirect anywhere passes;
        /// from an unlisted host not awaiting authentication, it is rejected.
        /// </summary>
        private bool IsAllowedOverviewNavigation(string uriString)
        {
            if (_overviewReadinessPolicy.IsTrustedOverviewRoute(uriString) ||
                _readinessClassifier.Classify(uriString) ==
                AuthenticationNavigationOutcome.AwaitingWebAuthentication)
            {
                return true;
            }

            if (IsHttpsUri(uriString))
            {
                var currentOutcome = _readinessClassifier.Classify(webView.Source?.ToString());
                if (currentOutcome != AuthenticationNavigationOutcome.AwaitingWebAuthentication)
                {
                    return IsTrustedExternalAuthenticationUri(webView.Source?.ToString());
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires an absolute HTTPS address whose host is in ExternalAuthenticationHosts; null or
        /// relative input gives false.
        /// </summary>
        private static bool IsTrustedExternalAuthenticationUri(string uriString)
        {
            return Uri.TryCreate(uriString, UriKind.Absolute, out var uri) &&
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                ExternalAuthenticationHosts.Contains(uri.Host);
        }

        private static bool IsHttpsUri(string uriString)
        {
            return Uri.TryCreate(
                       uriString,
                       UriKind.Absolute,
                       out var uri) &&
                    uri.Scheme.Equals(
                        Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the configured base URL with the overview path and, for a non-blank tenant, an
        /// escaped tenant query. Example: tenant a b adds ?tenant=a%20b; a whitespace-only tenant
        /// adds nothing.
        /// </summary>
        private string BuildOverviewUrl()
        {
            var url = _configuration["ElribexConnectUrl"] + "/agent-dashboards/app";
            var tenant = _oidcSessionManager.CurrentTenant;
            if (!string.IsNullOrWhiteSpace(tenant))
            {
                return url + "?tenant=" + Uri.EscapeDataString(tenant);
            }

            return url;
        }

        /// <summary>
        /// Posting is skipped during shutdown or before the browser exists. Any exception is traced
        /// rather than thrown, so event-handler callers need no handling of their own.
        /// </summary>
        private void PostOverviewMessage(string messageJson)
        {
            try
            {
                if (!_applicationLifecycle.IsShutdownRequested && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.PostWebMessageAsJson(messageJson);
                }
            }
            catch (Exception ex)
            {
                _diagnostics.Trace("OverviewMessageSendFailed", exception: ex);
            }
        }

        /// <summary>
        /// Announces the settings capability at once and again after 100, 500 and 1500 ms, about
        /// 2.1 s in all. It stops early if a newer round cancels this one or the bridge generation
        /// changes. The finally clears the shared field only while it still points at this source,
        /// so a newer round stays attached.
        /// </summary>
        private async Task PublishSettingsCapabilityAsync(long generation)
        {
            _settingsCapabilityPublicationCts?.Cancel();

            var publication = new CancellationTokenSource();
            _settingsCapabilityPublicationCts = publication;

            try
            {
                PostOverviewMessage(_overviewBridgeSession.CreateSettingsReadyMessage());

                foreach (var delayMilliseconds in new[] { 100, 500, 1500 })
                {
                    await Task.Delay(delayMilliseconds, publication.Token);
                    // Checked after every delay, since cancellation or a navigation can happen
                    // just as the delay completes.
                    if (publication.IsCancellationRequested ||
                        !_overviewBridgeSession.IsCurrentGeneration(generation))
                    {
                        return;
                    }

                    PostOverviewMessage(_overviewBridgeSession.CreateSettingsReadyMessage());
                }
            }
            catch (OperationCanceledException) when (publication.IsCancellationRequested)
            {
            }
            finally
            {
                if (ReferenceEquals(_settingsCapabilityPublicationCts, publication))
                {
                    _settingsCapabilityPublicationCts = null;
                }

                publication.Dispose();
            }
        }

        /// <summary>
        /// Closes the settings window for shutdown first, then requests shutdown with a callback
        /// that closes this window on the dispatcher. The callback returns early if _allowClose is
        /// already set; otherwise setting it lets OnClosing pass the close through.
        /// </summary>
        private async Task BeginControlledShutdownAsync()
        {
            await _settingsWindowService.CloseForShutdownAsync();

            await _applicationLifecycle.RequestShutdownAsync(
                _ => Dispatcher.InvokeAsync(() =>
                {
                    if (_allowClose)
                    {
                        return;
                    }

                    _allowClose = true;
                    Close();
                }).Task);
        }
    }
}
