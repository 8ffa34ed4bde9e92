/*
 * Holds a user-facing error message with its short code, correlation id and category.
 */
namespace AgentDashboard.Diagnostics;

public sealed record AppUserMessage(
    string Code,
    string Title,
    string Message,
    string CorrelationId,
    AppErrorCategory Category);
