/*
 * Defines an exception for bootstrap validation failures, holding a message and, optionally, the
 * exception that caused it.
 */
namespace AgentDashboard.Bootstrap;

public sealed class BootstrapValidationException : Exception
{
    public BootstrapValidationException(string message)
        : base(message)
    {
    }

    public BootstrapValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
