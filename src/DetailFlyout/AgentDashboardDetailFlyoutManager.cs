/*
 * Shows the agent dashboard page's detail flyout in a Popup placed at the anchor the page gave
 * (WebView client coordinates, which WPF converts to the screen with the WebView's DPI), on the side
 * away from the bar's docked edge; WPF keeps a popup inside the monitor of its target. The flyout
 * shows the title, a pin toggle and a table of coloured cells, light or dark. A new Show replaces
 * the content; Hide leaves a pinned flyout open; Dismiss closes it and unpins; toggling the pin
 * raises PinStateChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;

namespace AgentDashboard.DetailFlyout;

public sealed class AgentDashboardDetailFlyoutManager : IAgentDashboardDetailSink, IDisposable
{
    private static readonly BrushConverter BrushConverter = new();

    private readonly Popup _popup;
    private readonly Func<AppBarDockMode> _dockMode;
    private bool _isPinned;

    /// <summary>
    /// The owner and monitor are not needed: the popup is placed against the WebView and WPF keeps
    /// it on the WebView's monitor.
    /// </summary>
    public AgentDashboardDetailFlyoutManager(Window owner, WebView2 webView, Func<AppBarDockMode> dockMode, Func<MonitorInfo?> monitor)
    {
        _dockMode = dockMode;
        _popup = new Popup { PlacementTarget = webView, StaysOpen = true };
    }

    public event EventHandler<AgentDashboardDetailPinChangedEventArgs>? PinStateChanged;

    public void Show(AgentDashboardDetailRequest request)
    {
        var anchor = request.Anchor;
        _popup.PlacementRectangle = new Rect(anchor.X, anchor.Y, anchor.Width, anchor.Height);
        _popup.Placement = _dockMode() switch
        {
            AppBarDockMode.Top => PlacementMode.Bottom,
            AppBarDockMode.Bottom => PlacementMode.Top,
            AppBarDockMode.Left => PlacementMode.Right,
            _ => PlacementMode.Left
        };
        _popup.Child = CreateContent(request);
        _popup.IsOpen = true;
    }

    public void Hide()
    {
        if (!_isPinned)
        {
            _popup.IsOpen = false;
        }
    }

    public void Dismiss()
    {
        _isPinned = false;
        _popup.IsOpen = false;
    }

    public void Dispose()
    {
        Dismiss();
        _popup.Child = null;
        _popup.PlacementTarget = null;
        PinStateChanged = null;
    }

    private Border CreateContent(AgentDashboardDetailRequest request)
    {
        var pin = new ToggleButton { Content = "Pin", IsChecked = _isPinned, Margin = new Thickness(8, 0, 0, 0) };
        pin.Click += (_, _) =>
        {
            _isPinned = pin.IsChecked == true;
            PinStateChanged?.Invoke(this, new AgentDashboardDetailPinChangedEventArgs(request.RequestId, _isPinned));
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(pin, Dock.Right);
        header.Children.Add(pin);
        header.Children.Add(new TextBlock
        {
            Text = request.Title,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        var table = new Grid();
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var column = 0; column < request.Columns.Count; column++)
        {
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AddCell(table, 0, column, new Border
            {
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock { Text = request.Columns[column].Name, FontWeight = FontWeights.SemiBold }
            });
        }

        for (var row = 0; row < request.Rows.Count; row++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cells = request.Rows[row].Cells;
            for (var column = 0; column < cells.Count; column++)
            {
                AddCell(table, row + 1, column, new Border
                {
                    Background = ToBrush(cells[column].BackgroundColor),
                    Padding = new Thickness(6, 2, 6, 2),
                    Child = new TextBlock { Text = cells[column].Text, Foreground = ToBrush(cells[column].TextColor) }
                });
            }
        }

        var panel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(new ScrollViewer
        {
            Content = table,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        var isDark = request.Theme == "dark";
        var content = new Border
        {
            Background = isDark ? ToBrush("#202020") : Brushes.White,
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = panel
        };
        TextElement.SetForeground(content, isDark ? Brushes.White : Brushes.Black);
        return content;
    }

    private static void AddCell(Grid table, int row, int column, UIElement cell)
    {
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        table.Children.Add(cell);
    }

    private static Brush ToBrush(string color) => (Brush)BrushConverter.ConvertFromString(color)!;
}
