using AgentDashboard.Dashboards.Diagnostics;
using AgentDashboard.Dashboards.Hosting;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Diagnostics;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindowController : IDashboardWindowController
{
    public DashboardWindowController(IDashboardWindowView view, IDashboardHost host, IApplicationUserMessageService userMessageService,
        IDashboardLifecycleDiagnostics diagnostics, Func<WebView2, IDashboardHost> hostFactory) => throw new NotImplementedException();
    public event EventHandler? Closed;
    public DashboardNavigationRequest? CurrentRequest => throw new NotImplementedException();
    public Task ShowAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task InitializeAsync(string? correlationId = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task ShowDashboardAsync(DashboardNavigationRequest request, string? correlationId = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task WaitUntilReadyAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public void Activate() => throw new NotImplementedException();
    public void Close() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
