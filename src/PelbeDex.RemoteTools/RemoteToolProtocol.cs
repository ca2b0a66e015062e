namespace PelbeDex.RemoteTools;

/// <summary>JSON-RPC method names and protocol version for agent-to-plugin calls.</summary>
/// <remarks>
/// Backend and plugin must share these constants.
/// </remarks>
public static class RemoteToolProtocol
{
    /// <summary>Current message schema version.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// These names are matched as exact strings on both sides, so renaming one breaks calls between
    /// the two sides unless both change together.
    /// </summary>
    public const string InvokeMethod = "tool.invoke";
    public const string ResultMethod = "tool.result";
    public const string ErrorMethod = "tool.error";
    public const string CancelMethod = "tool.cancel";
    public const string StatusMethod = "tool.status";
    /// <summary>
    /// This name uses a "document." prefix instead of "tool.".
    /// </summary>
    public const string DocumentMutationMethod = "document.mutated";
}
