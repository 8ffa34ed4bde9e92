using System.Windows;

namespace AgentDashboard;

public class AppBarWindow : Window
{
    public AppBarDockMode DockMode { get; set; }
    public int DockedWidthOrHeight { get; set; }
    public MonitorInfo? Monitor { get; set; }
    protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) => throw new NotImplementedException();
}
