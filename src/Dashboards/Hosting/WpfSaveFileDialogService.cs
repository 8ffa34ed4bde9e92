/*
 * Shows a WPF save-file dialog on the UI thread and returns the chosen path, or null when the user
 * dismisses it. ShowAsync marshals onto the application's dispatcher when called from another
 * thread and otherwise shows the dialog directly.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AgentDashboard.Dashboards.Hosting;

public sealed class WpfSaveFileDialogService : ISaveFileDialogService
{
    public async Task<string?> ShowAsync(string suggestedFileName, string? extension, CancellationToken cancellationToken = default)
    {
        // The token is checked once here; once the modal dialog is open, cancelling it does not
        // close the dialog.
        cancellationToken.ThrowIfCancellationRequested();

        // Without a running Application the current thread's dispatcher is used, for which
        // CheckAccess is true, so the dialog opens on the calling thread.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        if (!dispatcher.CheckAccess())
        {
            // The token only stops the queued call before it begins to run.
            return await dispatcher.InvokeAsync(() => ShowDialog(suggestedFileName, extension),
                DispatcherPriority.Normal,
                cancellationToken);
        }

        return ShowDialog(suggestedFileName, extension);
    }

    private static string? ShowDialog(string suggestedFileName, string? extension)
    {
        // For extension ".csv" the filter becomes "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
        // with no extension only the all-files entry is offered.
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            AddExtension = !string.IsNullOrEmpty(extension),
            DefaultExt = extension,
            Filter = string.IsNullOrEmpty(extension)
                ? "All files (*.*)|*.*"
                : $"{extension.TrimStart('.').ToUpperInvariant()} files (*{extension})|*{extension}|All files (*.*)|*.*",
            OverwritePrompt = true,
            CheckPathExists = true
        };

        // ShowDialog returns a nullable bool, and only true yields a path.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
