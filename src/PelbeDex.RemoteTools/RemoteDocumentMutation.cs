/*
 * Reports which elements were deleted from a titled document, with a protocol version, an instance
 * ID and the time of the change.
 */
namespace PelbeDex.RemoteTools;

public sealed record RemoteDocumentMutation(
    int ProtocolVersion,
    string RevitInstanceId,
    string DocumentTitle,
    IReadOnlyList<RemoteDeletedElement> DeletedElements,
    DateTimeOffset MutatedAt);

public sealed record RemoteDeletedElement(
    long Id,
    string Name,
    string Category);
