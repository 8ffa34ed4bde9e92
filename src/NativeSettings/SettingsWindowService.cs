/*
 * Keeps the one desktop settings window: opens it owned by the overview window or activates the
 * open one, and closes it on the UI thread when the session ends or the application shuts down.
 */
using System.Windows;

namespace AgentDashboard.NativeSettings;

public sealed class SettingsWindowService : ISettingsWindowService
{
    private readonly SettingsManager _settingsManager;
    private SettingsWindow? _window;

    public SettingsWindowService(SettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
    }

    public Task<bool> OpenOrActivateAsync(Window owner)
    {
        if (_window is null)
        {
            var window = new SettingsWindow(_settingsManager) { Owner = owner };
            window.Closed += (_, _) => _window = null;
            _window = window;
            window.Show();
        }
        else
        {
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Activate();
        }

        return Task.FromResult(true);
    }

    public Task CloseForSessionInvalidationAsync() => CloseAsync();

    public Task CloseForShutdownAsync() => CloseAsync();

    // Callers may be on any thread; _window is only touched on the UI thread.
    private Task CloseAsync() => Application.Current.Dispatcher.InvokeAsync(() => _window?.Close()).Task;
}
