/*
 * Decides whether a download URI may proceed by reusing the navigation validator's trusted-origin
 * check, and for a blob URI it checks the origin of the URI embedded after the scheme instead.
 */
namespace AgentDashboard.Dashboards.Navigation;

public sealed class DashboardDownloadValidator
{
    private readonly DashboardNavigationValidator _navigationValidator;

    public DashboardDownloadValidator(DashboardNavigationValidator navigationValidator)
    {
        _navigationValidator = navigationValidator;
    }

    public bool IsTrustedDownloadUri(string? uriString)
    {
        // Null, blank or relative strings are rejected before any origin check.
        if (string.IsNullOrWhiteSpace(uriString) ||
            !Uri.TryCreate(uriString, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme.Equals("blob", StringComparison.OrdinalIgnoreCase))
        {
            var embeddedUriString = uriString[(uri.Scheme.Length + 1)..];
            return Uri.TryCreate(embeddedUriString, UriKind.Absolute, out var embeddedUri) &&
                _navigationValidator.HasTrustedOrigin(embeddedUri.ToString());
        }

        return _navigationValidator.HasTrustedOrigin(uriString);
    }
}
