using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.DetailFlyout;

public sealed class AgentDashboardDetailFlyoutManager : IAgentDashboardDetailSink, IDisposable
{
    public AgentDashboardDetailFlyoutManager(Window owner, WebView2 webView, Func<AppBarDockMode> dockMode, Func<MonitorInfo?> monitor) => throw new NotImplementedException();
    public event EventHandler<AgentDashboardDetailPinChangedEventArgs>? PinStateChanged;
    public void Show(AgentDashboardDetailRequest request) => throw new NotImplementedException();
    public void Hide() => throw new NotImplementedException();
    public void Dismiss() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
