/*
 * Shows one main window at a time: ShowAsync lets only one request through its gate and runs the
 * switch on the UI dispatcher. It reuses an open window of the requested type, or resolves a new
 * one from the container. The target is activated with the caller's arguments, shown and focused,
 * and only then is the previously current window closed.
 */
using System.Windows;
using AgentDashboard.Lifecycle;
using Microsoft.Extensions.DependencyInjection;

namespace AgentDashboard;
public class NavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IApplicationLifecycle _applicationLifecycle;
    private Window? _currentWindow;
    /// <summary>
    /// Held for the whole switch, including the window's ActivateAsync, so a second navigation
    /// waits until the first has finished.
    /// </summary>
    private readonly SemaphoreSlim _navigationGate = new(1, 1);

    public NavigationService(
        IServiceProvider serviceProvider,
        IApplicationLifecycle applicationLifecycle)
    {
        _serviceProvider = serviceProvider;
        _applicationLifecycle = applicationLifecycle;
    }

    public Window? CurrentWindow => _currentWindow;

    public async Task ShowAsync<T>(params object[] args) where T : Window
    {
        if (_applicationLifecycle.IsShutdownRequested)
        {
            return;
        }
        await _navigationGate.WaitAsync();
        try
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                await ShowOnDispatcherAsync<T>(args);
            }
            else
            {
                // InvokeAsync wraps the returned task in a dispatcher operation, so the first
                // await yields that task and the second waits for it to finish.
                await await Application.Current.Dispatcher.InvokeAsync(
                    () => ShowOnDispatcherAsync<T>(args));
            }
        }
        finally
        {
            _navigationGate.Release();
        }
    }

    private async Task ShowOnDispatcherAsync<T>(object[] args) where T : Window
    {
        // Checked again because shutdown may have been requested while the caller waited on the
        // gate.
        if (_applicationLifecycle.IsShutdownRequested)
        {
            return;
        }
        var previousWindow = _currentWindow;
        var existingWindow = Application.Current.Windows.OfType<T>().FirstOrDefault();
        var targetWindow = existingWindow ?? _serviceProvider.GetRequiredService<T>();
        // Set before activation, so CurrentWindow already reports the target while ActivateAsync
        // runs.
        _currentWindow = targetWindow;

        if (targetWindow is IActivatable activatableWindow)
        {
            try
            {
                await activatableWindow.ActivateAsync(args);
            }
            catch
            {
                // A failed activation leaves the previous window current, so a later navigation
                // still closes it.
                _currentWindow = previousWindow;
                throw;
            }
        }

        if (!targetWindow.IsVisible)
        {
            targetWindow.Show();
        }

        targetWindow.Activate();

        if (previousWindow != null && previousWindow != targetWindow)
        {
            previousWindow.Close();
        }
    }
}
