/*
 * The window of a regular dashboard: one WebView2 as its content, sized from the options and, once
 * it has a handle, placed on the preferred display's work area, centred there or maximized;
 * FullScreen is maximized without a border. Without a preferred display it starts centred on the
 * screen.
 */
using AgentDashboard.Preferences;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Interop;

namespace AgentDashboard.Dashboards.Windowing;

public sealed class DashboardWindow : Window, IDashboardWindowView
{
    private readonly DashboardWindowOptions _options;

    public DashboardWindow(DashboardWindowOptions options)
    {
        _options = options;
        Title = "Agent Dashboard";
        Width = options.Width;
        Height = options.Height;
        WindowStartupLocation = options.PreferredMonitor is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.Manual;
        if (options.StartMode == DashboardStartMode.FullScreen)
        {
            WindowStyle = WindowStyle.None;
        }

        WebView = new WebView2();
        Content = WebView;
    }

    public WebView2 WebView { get; }

    public string? CurrentMonitorId => MonitorInfo.GetMonitorId(this);

    void IDashboardWindowView.Activate() => base.Activate();

    public Task WaitUntilLoadedAsync(CancellationToken cancellationToken = default) =>
        WindowLoading.WhenLoadedAsync(this, cancellationToken);

    /// <summary>
    /// The work area is in screen pixels and is scaled to WPF units before the window is placed;
    /// maximizing after the placement keeps the window on that display.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (_options.PreferredMonitor is { } monitor)
        {
            var fromDevice = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)!.CompositionTarget.TransformFromDevice;
            Rect area = Rect.Transform(monitor.WorkAreaBounds, fromDevice);
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }

        if (_options.StartMode != DashboardStartMode.Centered)
        {
            WindowState = WindowState.Maximized;
        }
    }
}
