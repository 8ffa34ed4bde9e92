/*
 * Shows user messages through the dialog service. A message whose code was shown less than five
 * seconds earlier is dropped. Calls from a thread other than the WPF dispatcher thread are
 * marshalled onto that thread.
 */
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace AgentDashboard.Diagnostics;

public sealed class ApplicationUserMessageService : IApplicationUserMessageService
{
    private static readonly TimeSpan DuplicateSuppressionWindow = TimeSpan.FromSeconds(5);
    private readonly IApplicationDialogService _dialogService;
    /// <summary>
    /// Keyed by message code, not correlation id, so separate incidents with the same code inside
    /// the window collapse into one dialog; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastShownByCode = new();

    public ApplicationUserMessageService(IApplicationDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public void Show(AppUserMessage message)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: a code shown at 0 s and again at 3 s is skipped because 3 < 5; a repeat at 6 s
        // is shown and resets the timestamp, because skipped calls do not update it.
        if (_lastShownByCode.TryGetValue(message.Code, out var lastShownAt)
            && now - lastShownAt < DuplicateSuppressionWindow)
        {
            return;
        }

        _lastShownByCode[message.Code] = now;
        var visibleMessage = $"{message.Message}{Environment.NewLine}{Environment.NewLine}Referentiecode: {message.CorrelationId}";

        // With no current Application, the dialog is shown on the calling thread; Invoke is
        // synchronous, so Show blocks until the dialog service's Show returns.
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => _dialogService.Show(message.Title, visibleMessage));
            return;
        }

        _dialogService.Show(message.Title, visibleMessage);
    }
}
