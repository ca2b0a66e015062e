/*
 * Immutable records carrying settings, path-open requests, streamed text deltas, tool calls and
 * results, status, errors and token usage; most carry a string Id.
 */
using PelbeDex.RemoteTools;

namespace PelbeDex.Revit.Contracts.Bridge;

/// <summary>
/// Every setting defaults to null, so a payload can be built with only some values set.
/// </summary>
public sealed record SaveSettingsPayload(string? SystemAccessKey = null, string? ExportDirectory = null, bool? EnableDynamicCode = null);

public sealed record OpenPathPayload(string Path, string Mode);

public sealed record TokenPayload(string Id, string Delta);

/// <summary>
/// Args is object?, so any argument shape fits and it may be omitted.
/// </summary>
public sealed record ToolCallPayload(string Id, string CallId, string Name, object? Args = null);

public sealed record ToolResultPayload(string Id, string CallId, object? Result, bool? IsError = null);

public sealed record StatusPayload(string State, string? Id = null);

public sealed record ErrorPayload(string Message, string? Id = null);

public sealed record UsagePayload(string Id, int PromptTokens, int CompletionTokens);
