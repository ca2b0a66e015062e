/*
 * Record pairing a warning's description text with an array of element ids.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitWarningInfo(
    string Description,
    long[] ElementIds);
