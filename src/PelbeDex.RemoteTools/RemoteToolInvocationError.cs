/*
 * Reports a failed tool call by error code and message, and flags whether it can be retried.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolInvocationError(
    int ProtocolVersion,
    string CallId,
    string ToolName,
    string ErrorCode,
    string Message,
    string? ErrorType = null,
    bool IsRetryable = false);
