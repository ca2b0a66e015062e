/*
 * Record giving a pass flag, total and matched counts, failing element ids and a message.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitVerificationResult(
    bool Passed,
    int Total,
    int Matched,
    long[] FailingElementIds,
    string Message);
