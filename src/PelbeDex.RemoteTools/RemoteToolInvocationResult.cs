/*
 * Carries the outcome of one remote tool call, tied back to its request.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolInvocationResult(
    int ProtocolVersion,
    string CallId,
    string ToolName,
    string ResultJson,
    IReadOnlyDictionary<string, string>? CapabilityMetadata = null);
