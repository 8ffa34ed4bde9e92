/*
 * Shows a titled message in a blocking WPF message box with one OK button and a warning icon.
 */
using System.Windows;

namespace AgentDashboard.Diagnostics;

public sealed class MessageBoxDialogService : IApplicationDialogService
{
    public void Show(string title, string message)
    {
        // MessageBox.Show takes the body before the caption, so the arguments are in the reverse
        // order of this method's parameters.
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
