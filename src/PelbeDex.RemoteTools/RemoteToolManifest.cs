/*
 * Describes the protocol version and the tools a remote side offers, each with a name, schema,
 * version and optional capabilities.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolManifest(
    int ProtocolVersion,
    IReadOnlyList<RemoteToolManifestItem> Tools,
    IReadOnlyDictionary<string, string>? Capabilities = null);

/// <summary>
/// A manifest entry with a blank Description still passes validation.
/// </summary>
public sealed record RemoteToolManifestItem(
    string Name,
    string Description,
    string JsonSchema,
    string Version,
    IReadOnlyDictionary<string, string>? Capabilities = null);
