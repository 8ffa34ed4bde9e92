/*
 * Wraps a WPF WebView2 control, re-raising six CoreWebView2 events as dashboard event types and
 * copying handler decisions such as cancel, handled, deny and reuse of this view back onto the
 * native arguments. EnsureInitializedAsync must finish before Navigate, which reads CoreWebView2
 * directly. It attaches the desktop session manager and subscribes once, guarded by _attached;
 * Detach unsubscribes and clears the flag, so a later EnsureInitializedAsync attaches and
 * subscribes again.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class DashboardWebViewAdapter : IDashboardWebViewAdapter
{
    /// <summary>
    /// Static, so initialization of every adapter in the process runs one at a time, not just per
    /// view.
    /// </summary>
    private static readonly SemaphoreSlim InitializationGate = new(1, 1);
    private readonly WebView2 _webView;
    private readonly Authentication.Oidc.DesktopSessionManager _desktopSessionManager;
    /// <summary>
    /// Set only after all six handlers are subscribed; it stops a second initialization from
    /// subscribing again and raising each event twice.
    /// </summary>
    private bool _attached;

    public DashboardWebViewAdapter(WebView2 webView, Authentication.Oidc.DesktopSessionManager desktopSessionManager)
    {
        _webView = webView;
        _desktopSessionManager = desktopSessionManager;
    }

    public event EventHandler<DashboardNavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<DashboardNavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<Dashboards.Popups.DashboardNewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<DashboardDownloadStartingEventArgs>? DownloadStarting;

    public event EventHandler<DashboardPermissionRequestedEventArgs>? PermissionRequested;

    public event EventHandler<DashboardWebViewProcessFailedEventArgs>? ProcessFailed;

    public Uri? Source => _webView.Source;

    public async Task EnsureInitializedAsync(CoreWebView2Environment? environment)
    {
        await InitializationGate.WaitAsync();
        try
        {
            await _webView.EnsureCoreWebView2Async(environment);

            if (_attached)
            {
                return;
            }

            // If attaching throws, _attached stays false and the finally block still releases the
            // gate, so the next call retries the attachment.
            await _desktopSessionManager.AttachAsync(_webView);

            _webView.CoreWebView2.NavigationStarting += CoreWebView2OnNavigationStarting;
            _webView.CoreWebView2.NavigationCompleted += CoreWebView2OnNavigationCompleted;
            _webView.CoreWebView2.NewWindowRequested += CoreWebView2OnNewWindowRequested;
            _webView.CoreWebView2.DownloadStarting += CoreWebView2OnDownloadStarting;
            _webView.CoreWebView2.PermissionRequested += CoreWebView2OnPermissionRequested;
            _webView.CoreWebView2.ProcessFailed += CoreWebView2OnProcessFailed;
            _attached = true;
        }
        finally
        {
            InitializationGate.Release();
        }
    }

    public void Navigate(Uri uri)
    {
        // CoreWebView2 is null until initialization completes, so calling this earlier throws.
        _webView.CoreWebView2.Navigate(uri.ToString());
    }

    public void Detach()
    {
        // Calling this when not attached, including a second time, does nothing.
        if (!_attached)
        {
            return;
        }

        try
        {
            // Reading CoreWebView2 on a disposed control throws ObjectDisposedException, which is
            // swallowed below; either way the finally block clears _attached.
            var coreWebView2 = _webView.CoreWebView2;
            if (coreWebView2 is null)
            {
                return;
            }

            coreWebView2.NavigationStarting -= CoreWebView2OnNavigationStarting;
            coreWebView2.NavigationCompleted -= CoreWebView2OnNavigationCompleted;
            coreWebView2.NewWindowRequested -= CoreWebView2OnNewWindowRequested;
            coreWebView2.DownloadStarting -= CoreWebView2OnDownloadStarting;
            coreWebView2.PermissionRequested -= CoreWebView2OnPermissionRequested;
            coreWebView2.ProcessFailed -= CoreWebView2OnProcessFailed;
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            _attached = false;
        }
    }

    private void CoreWebView2OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        var dashboardArgs = new DashboardNavigationStartingEventArgs
        {
            UriString = args.Uri,
            NavigationId = args.NavigationId
        };

        // All subscribers share one args object, so the Cancel value left by the last of them is
        // what reaches WebView2.
        NavigationStarting?.Invoke(this, dashboardArgs);
        args.Cancel = dashboardArgs.Cancel;
    }

    /// <summary>
    /// A navigation reports as cancelled only when its web error status is OperationCanceled; other
    /// failures have IsSuccess false and IsCancelled false.
    /// </summary>
    private void CoreWebView2OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        NavigationCompleted?.Invoke(this, new DashboardNavigationCompletedEventArgs
        {
            IsSuccess = args.IsSuccess,
            IsCancelled = args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled,
            NavigationId = args.NavigationId
        });
    }

    private void CoreWebView2OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // No deferral: the host decides synchronously, and an agent window's popup bridge takes the
        // one deferral this event needs.
        var dashboardArgs = new Dashboards.Popups.DashboardNewWindowRequestedEventArgs(args.Uri);

        NewWindowRequested?.Invoke(this, dashboardArgs);

        // Reusing the existing view loads the requested page in this same CoreWebView2 instead of
        // a separate window.
        if (dashboardArgs.UseExistingWebView)
        {
            args.NewWindow = _webView.CoreWebView2;
        }

        // Handled is copied whatever the handlers did, so if none set it WebView2 applies its own
        // new-window behaviour.
        args.Handled = dashboardArgs.Handled;
    }

    private void CoreWebView2OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args)
    {
        // A deferral is taken for every download before subscribers run, so the download waits
        // until a handler completes it; the setter lambdas let handlers write Cancel, Handled and
        // ResultFilePath onto the native args later.
        var operation = new CoreWebView2DownloadOperationAdapter(args.DownloadOperation);
        var dashboardArgs = new DashboardDownloadStartingEventArgs(
            args.DownloadOperation.Uri,
            args.DownloadOperation.ContentDisposition,
            args.DownloadOperation.MimeType,
            operation,
            new Dashboards.Popups.CoreWebView2DeferralAdapter(args.GetDeferral()),
            value => args.Cancel = value,
            value => args.Handled = value,
            value => args.ResultFilePath = value);

        DownloadStarting?.Invoke(this, dashboardArgs);
    }

    private void CoreWebView2OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        // The forwarded args carry no details of the request; only a denial is written back,
        // otherwise WebView2 decides the permission itself.
        var dashboardArgs = new DashboardPermissionRequestedEventArgs();

        PermissionRequested?.Invoke(this, dashboardArgs);

        if (dashboardArgs.Deny)
        {
            args.State = CoreWebView2PermissionState.Deny;
            args.Handled = true;
        }
    }

    private void CoreWebView2OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
    {
        // The failure kind and details from WebView2 are not passed on.
        ProcessFailed?.Invoke(this, new DashboardWebViewProcessFailedEventArgs());
    }
}

public sealed class DashboardWebViewProcessFailedEventArgs : EventArgs;
