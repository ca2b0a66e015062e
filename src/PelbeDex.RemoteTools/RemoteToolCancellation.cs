/*
 * Names a tool call to cancel by call ID and tool name, with an optional reason.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolCancellation(
    int ProtocolVersion,
    string CallId,
    string ToolName,
    string? Reason = null);
