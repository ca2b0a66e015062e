/*
 * Sealed records holding a file pick's result, a tool call's outcome, and chat lists, histories,
 * creations and deletions; as records, instances compare by value.
 */
using System.Collections.Generic;

namespace PelbeDex.Revit.Contracts.Bridge;

/// <summary>
/// Only Cancelled is required; the file fields default to null when omitted.
/// </summary>
public sealed record FilePickedPayload(
    bool Cancelled,
    string? Id = null,
    string? Name = null,
    string? Path = null,
    string? Kind = null);

public sealed record UiToolResultPayload(
    string RequestId,
    bool Ok,
    object? Data = null,
    string? ErrorCode = null);

public sealed record ChatSummaryPayload(
    string Id,
    string Title,
    long? UpdatedAt = null);

/// <summary>
/// Attachments defaults to null, not an empty list.
/// </summary>
public sealed record StoredMessagePayload(
    string Role,
    string Text,
    IReadOnlyList<string>? Attachments = null);

public sealed record ChatsPayload(
    IReadOnlyList<ChatSummaryPayload> Chats);

public sealed record ChatHistoryPayload(
    string ChatId,
    IReadOnlyList<StoredMessagePayload> Messages);

public sealed record ChatCreatedPayload(
    string ChatId,
    string Title);

public sealed record ChatDeletedPayload(
    string ChatId);
