/*
 * Prompts for a save path; the returned path may be null.
 */
namespace AgentDashboard.Dashboards.Hosting;

public interface ISaveFileDialogService
{
    Task<string?> ShowAsync(string suggestedFileName, string extension, CancellationToken cancellationToken = default);
}
