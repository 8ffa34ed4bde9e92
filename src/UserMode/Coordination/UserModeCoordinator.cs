/*
 * Reads the configured Application:Mode as AppBootstrapper does; User, the default and only mode,
 * is full user mode.
 */
using AgentDashboard.Bootstrap.Configuration;
using Microsoft.Extensions.Configuration;

namespace AgentDashboard.UserMode.Coordination;

public sealed class UserModeCoordinator : IUserModeCoordinator
{
    public UserModeCoordinator(IConfiguration configuration)
    {
        var modeText = configuration["Application:Mode"];
        var mode = ApplicationMode.User;
        IsFullUserModeActive = (string.IsNullOrWhiteSpace(modeText)
            || Enum.TryParse(modeText, ignoreCase: true, out mode))
            && mode == ApplicationMode.User;
    }

    public bool IsFullUserModeActive { get; }
}
