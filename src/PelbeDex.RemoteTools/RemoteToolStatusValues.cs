namespace PelbeDex.RemoteTools;

/// <summary>One source of truth for remote-tool status strings.</summary>
/// <remarks>
/// Backend services, plugin progress text, and user-facing chat UI all use these
/// constants. Keeping them together prevents status drift across release seams.
/// </remarks>
public static class RemoteToolStatusValues
{
    public const string Queued = "queued";
    public const string Blocked = "blocked";
    public const string Executing = "executing";
    public const string Completed = "completed";
    public const string Failed = "failed";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Queued" or a value with surrounding spaces is
    /// unknown; null also falls through to false.
    /// </summary>
    public static bool IsKnown(string status) => status switch
    {
        Queued or Blocked or Executing or Completed or Failed => true,
        _ => false,
    };
}
