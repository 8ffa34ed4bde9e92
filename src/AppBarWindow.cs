/*
 * A borderless topmost window docked to one edge of a display as a Windows app bar. Once it has a
 * handle it registers with the shell and reserves a strip DockedWidthOrHeight WPF units thick on
 * the DockMode edge of Monitor; changing any of the three docks it again. The shell's
 * position-changed notification re-docks it, and closing the window removes the app bar.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AgentDashboard;

public class AppBarWindow : Window
{
    private const int AbmNew = 0;
    private const int AbmRemove = 1;
    private const int AbmQueryPos = 2;
    private const int AbmSetPos = 3;
    private const int AbnPosChanged = 1;

    private AppBarDockMode _dockMode;
    private int _dockedWidthOrHeight;
    private MonitorInfo? _monitor;
    private IntPtr _handle;
    private int _callbackMessage;

    public AppBarWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
    }

    public AppBarDockMode DockMode
    {
        get => _dockMode;
        set
        {
            _dockMode = value;
            Dock();
        }
    }

    /// <summary>
    /// The bar's width when docked left or right, its height when docked top or bottom.
    /// </summary>
    public int DockedWidthOrHeight
    {
        get => _dockedWidthOrHeight;
        set
        {
            _dockedWidthOrHeight = value;
            Dock();
        }
    }

    public MonitorInfo? Monitor
    {
        get => _monitor;
        set
        {
            _monitor = value;
            Dock();
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _handle = new WindowInteropHelper(this).Handle;
        _callbackMessage = RegisterWindowMessage("AgentDashboardAppBarCallback");
        HwndSource.FromHwnd(_handle)!.AddHook(WndProc);
        var data = CreateData();
        data.uCallbackMessage = _callbackMessage;
        SHAppBarMessage(AbmNew, ref data);
        Dock();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_handle != IntPtr.Zero)
        {
            var data = CreateData();
            SHAppBarMessage(AbmRemove, ref data);
            _handle = IntPtr.Zero;
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Hooked in OnSourceInitialized. BarWindow hooks it a second time in Loaded; because the
    /// callback is marked handled, HwndSource stops there and the notification docks only once.
    /// </summary>
    protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == _callbackMessage && wParam.ToInt32() == AbnPosChanged)
        {
            Dock();
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// The shell works in physical pixels: the thickness is scaled to them from WPF units, and the
    /// rectangle the shell grants is scaled back to place the window.
    /// </summary>
    private void Dock()
    {
        if (_handle == IntPtr.Zero || _monitor is null)
        {
            return;
        }

        CompositionTarget target = HwndSource.FromHwnd(_handle)!.CompositionTarget;
        bool vertical = _dockMode is AppBarDockMode.Left or AppBarDockMode.Right;
        Matrix toDevice = target.TransformToDevice;
        int thickness = (int)Math.Round(_dockedWidthOrHeight * (vertical ? toDevice.M11 : toDevice.M22));
        Rect bounds = _monitor.ViewportBounds;
        var data = CreateData();
        // AppBarDockMode is ordered Left, Top, Right, Bottom, like the shell's ABE_ edge values.
        data.uEdge = (int)_dockMode;
        data.rc = new MonitorInfo.RECT
        {
            Left = (int)bounds.Left,
            Top = (int)bounds.Top,
            Right = (int)bounds.Right,
            Bottom = (int)bounds.Bottom
        };
        ApplyThickness(ref data.rc, thickness);
        SHAppBarMessage(AbmQueryPos, ref data);
        // The query may move the edge the bar is docked to, so the thickness is applied again.
        ApplyThickness(ref data.rc, thickness);
        SHAppBarMessage(AbmSetPos, ref data);

        Rect placement = Rect.Transform(data.rc.ToRect(), target.TransformFromDevice);
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
    }

    private void ApplyThickness(ref MonitorInfo.RECT rc, int thickness)
    {
        switch (_dockMode)
        {
            case AppBarDockMode.Left:
                rc.Right = rc.Left + thickness;
                break;
            case AppBarDockMode.Right:
                rc.Left = rc.Right - thickness;
                break;
            case AppBarDockMode.Top:
                rc.Bottom = rc.Top + thickness;
                break;
            default:
                rc.Top = rc.Bottom - thickness;
                break;
        }
    }

    private APPBARDATA CreateData() => new()
    {
        cbSize = Marshal.SizeOf<APPBARDATA>(),
        hWnd = _handle
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public MonitorInfo.RECT rc;
        public IntPtr lParam;
    }

    [DllImport("shell32.dll")]
    private static extern UIntPtr SHAppBarMessage(int message, ref APPBARDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string name);
}
