using AgentDashboard.Lifecycle;
using AgentDashboard.UserMode.Coordination;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindow : Window, IDashboardWindowView
{
    public DashboardWindow(DashboardWindowOptions options, DashboardKind kind, SettingsManager settingsManager,
        IOverviewActivationService overviewActivationService, IApplicationLifecycle? applicationLifecycle) => throw new NotImplementedException();
    public WebView2 WebView => throw new NotImplementedException();
    void IDashboardWindowView.Activate() => base.Activate();
    public Task WaitUntilLoadedAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
