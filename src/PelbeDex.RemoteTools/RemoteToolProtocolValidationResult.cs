/*
 * Outcome of one protocol check: a validity flag plus a reason, which is empty when the check
 * passes.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteToolProtocolValidationResult(bool IsValid, string Reason)
{
    /// <summary>
    /// One shared instance serves as every passing result.
    /// </summary>
    public static RemoteToolProtocolValidationResult Valid { get; } =
        new RemoteToolProtocolValidationResult(true, string.Empty);

    public static RemoteToolProtocolValidationResult Invalid(string reason) => new(false, reason);
}
