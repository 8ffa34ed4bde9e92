/*
 * Maps a URI string to one of the authentication navigation outcomes.
 */
namespace AgentDashboard.Authentication;

public interface IAuthenticationRuntimeReadinessClassifier
{
    AuthenticationNavigationOutcome Classify(string uriString);
}
