/*
 * Immutable records for bridge messages: a generic envelope pairs an integer version and a type
 * string with a payload of any type, and the other records are payload shapes.
 */
using System.Collections.Generic;

namespace PelbeDex.Revit.Contracts.Bridge
{
    public sealed record BridgeEnvelope<TPayload>(int V, string Type, TPayload Payload);

    /// <summary>
    /// ChatId and Attachments default to null, so a prompt may omit both.
    /// </summary>
    public sealed record PromptPayload(
        string Id,
        string Text,
        string? ChatId = null,
        IReadOnlyList<AttachmentPayload>? Attachments = null);

    public sealed record AttachmentPayload(string Name, string Path, string? Kind = null);

    public sealed record CancelPayload(string Id);

    public sealed record PickFilePayload(string? Id = null, string? Kind = null);

    public sealed record ChatRefPayload(string ChatId);

    public sealed record UiToolPayload(string RequestId, string Action, long ElementId, string ChatId);
}
