/*
 * Shows a dialog built from a plain title and message.
 */
namespace AgentDashboard.Diagnostics;

public interface IApplicationDialogService
{
    void Show(string title, string message);
}
