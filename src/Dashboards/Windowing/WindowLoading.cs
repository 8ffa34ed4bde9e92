/*
 * Waits for a window's Loaded event: completes at once when it is already loaded, and is
 * cancelled, with the handler removed, when the token fires first.
 */
using System.Windows;

namespace AgentDashboard.Dashboards.Windowing;

internal static class WindowLoading
{
    public static Task WhenLoadedAsync(Window window, CancellationToken cancellationToken)
    {
        if (window.IsLoaded)
        {
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RoutedEventHandler? loaded = null;
        var registration = default(CancellationTokenRegistration);

        loaded = (_, _) =>
        {
            registration.Dispose();
            if (loaded is not null)
            {
                window.Loaded -= loaded;
            }

            completion.TrySetResult();
        };

        window.Loaded += loaded;
        if (cancellationToken.CanBeCanceled)
        {
            registration = cancellationToken.Register(() =>
            {
                if (loaded is not null)
                {
                    window.Loaded -= loaded;
                }

                completion.TrySetCanceled(cancellationToken);
            });
        }

        return completion.Task;
    }
}
