/*
 * One progress report for a call, with optional elapsed time.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolStatusUpdate(
    int ProtocolVersion,
    string CallId,
    string ToolName,
    string Status,
    string Message,
    DateTimeOffset Timestamp,
    long? ElapsedMilliseconds = null);
