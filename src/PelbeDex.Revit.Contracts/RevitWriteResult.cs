/*
 * Immutable outcome of a write: success, affected count, message, created element ids.
 */
using PelbeDex.RemoteTools;

namespace PelbeDex.Revit.Contracts;

public sealed record RevitWriteResult(
    bool Success,
    int AffectedCount,
    string Message,
    long[] CreatedElementIds);
