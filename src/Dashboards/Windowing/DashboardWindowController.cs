/*
 * Joins a dashboard window with the host of its page. Showing, initializing, navigating and waiting
 * go through the view and the host; a replacement loads the new dashboard in a second WebView and
 * swaps it in only once it is ready. The view's close is raised once as Closed with the last close
 * reason, a move to another display as MonitorChanged, and a host failure is logged and shown to
 * the user.
 */
using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Hosting;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Diagnostics;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindowController : IDashboardWindowController
{
    private readonly IDashboardWindowView _view;
    private readonly IApplicationUserMessageService _userMessageService;
    private readonly IDashboardLifecycleDiagnostics _diagnostics;
    private readonly Func<WebView2, IDashboardHost> _hostFactory;
    private IDashboardHost _host;
    private string? _monitorId;
    private bool _closed;

    public DashboardWindowController(IDashboardWindowView view, IDashboardHost host, IApplicationUserMessageService userMessageService,
        IDashboardLifecycleDiagnostics diagnostics, Func<WebView2, IDashboardHost> hostFactory)
    {
        _view = view;
        _host = host;
        _userMessageService = userMessageService;
        _diagnostics = diagnostics;
        _hostFactory = hostFactory;
        _host.FailureOccurred += HostOnFailureOccurred;
        _view.Closed += ViewOnClosed;
        _view.LocationChanged += ViewOnLocationChanged;
    }

    public event EventHandler? Closed;
    public event EventHandler<string>? MonitorChanged;

    public DashboardNavigationRequest? CurrentRequest => _host.CurrentRequest;
    public string? CurrentMonitorId => _view.CurrentMonitorId;
    public DashboardWindowCloseReason LastCloseReason { get; private set; } = DashboardWindowCloseReason.ExplicitUserClose;

    public async Task ShowAsync(CancellationToken cancellationToken = default)
    {
        _view.Show();
        await _view.WaitUntilLoadedAsync(cancellationToken);
    }

    public Task InitializeAsync(string? correlationId = null, CancellationToken cancellationToken = default) =>
        _host.InitializeAsync(correlationId, cancellationToken);

    public Task ShowDashboardAsync(DashboardNavigationRequest request, string? correlationId = null, CancellationToken cancellationToken = default) =>
        _host.ShowDashboardAsync(request, correlationId, cancellationToken);

    /// <summary>
    /// The current page stays in view until the replacement is ready; a failed replacement is
    /// disposed and the current page kept.
    /// </summary>
    public async Task ReplaceDashboardAsync(DashboardNavigationRequest request, string? correlationId = null, CancellationToken cancellationToken = default)
    {
        if (_view is not IRecreatableDashboardWindowView recreatable)
        {
            await ShowDashboardAsync(request, correlationId, cancellationToken);
            return;
        }

        WebView2 replacement = recreatable.CreateReplacementWebView();
        IDashboardHost replacementHost = _hostFactory(replacement);
        try
        {
            await replacementHost.InitializeAsync(correlationId, cancellationToken);
            await replacementHost.ShowDashboardAsync(request, correlationId, cancellationToken);
            await replacementHost.WaitUntilReadyAsync(cancellationToken);
        }
        catch
        {
            replacementHost.Dispose();
            recreatable.DisposeWebView(replacement);
            throw;
        }

        WebView2 oldWebView = recreatable.PromoteReplacementWebView(replacement);
        IDashboardHost oldHost = _host;
        oldHost.FailureOccurred -= HostOnFailureOccurred;
        _host = replacementHost;
        _host.FailureOccurred += HostOnFailureOccurred;
        oldHost.Dispose();
        recreatable.DisposeWebView(oldWebView);
    }

    public Task WaitUntilReadyAsync(CancellationToken cancellationToken = default) =>
        _host.WaitUntilReadyAsync(cancellationToken);

    public void Activate() => _view.Activate();

    public void Close() => Close(DashboardWindowCloseReason.ExplicitUserClose);

    public void Close(DashboardWindowCloseReason reason)
    {
        if (_closed)
        {
            return;
        }

        LastCloseReason = reason;
        _view.Close();
    }

    public void ConfigureAgentReturn(Func<Task> returnAction) => _view.ConfigureAgentReturn(returnAction);

    public void ConfigureLinkedDashboard(Func<int, Task> openLinkedDashboard) => _view.ConfigureLinkedDashboard(openLinkedDashboard);

    public void Dispose()
    {
        _host.FailureOccurred -= HostOnFailureOccurred;
        _host.Dispose();
    }

    private void ViewOnClosed(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        Closed?.Invoke(this, EventArgs.Empty);
        // The page's host lives as long as its window, however the window was closed.
        Dispose();
    }

    private void ViewOnLocationChanged(object? sender, EventArgs e)
    {
        string? monitorId = _view.CurrentMonitorId;
        if (monitorId is null || monitorId == _monitorId)
        {
            return;
        }

        _monitorId = monitorId;
        MonitorChanged?.Invoke(this, monitorId);
    }

    private void HostOnFailureOccurred(object? sender, DashboardHostFailureEventArgs args)
    {
        _diagnostics.Report(args.DiagnosticEvent);
        _userMessageService.Show(args.UserMessage);
    }
}
