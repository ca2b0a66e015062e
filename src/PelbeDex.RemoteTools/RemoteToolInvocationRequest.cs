/*
 * Asks a remote instance to run a named tool with JSON-encoded arguments and optional capability
 * metadata.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolInvocationRequest(
    int ProtocolVersion,
    string CallId,
    string RevitInstanceId,
    string ToolName,
    string ArgumentsJson,
    IReadOnlyDictionary<string, string>? CapabilityMetadata = null);
