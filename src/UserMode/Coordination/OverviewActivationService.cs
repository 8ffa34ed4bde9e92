/*
 * Shows and hides the overview window (MainWindow, attached at its construction) on the UI thread,
 * for the dashboard window manager.
 */
using System.Windows;

namespace AgentDashboard.UserMode.Coordination;

public sealed class OverviewActivationService : IOverviewActivationService
{
    private IActivatable? _window;

    public void Attach(IActivatable window) => _window = window;

    public async Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        if (_window is not { } window)
        {
            return;
        }

        await await System.Windows.Application.Current.Dispatcher.InvokeAsync(
            () => window.ActivateAsync(),
            System.Windows.Threading.DispatcherPriority.Normal,
            cancellationToken);
    }

    public async Task HideAsync()
    {
        if (_window is Window window)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(window.Hide);
        }
    }
}
