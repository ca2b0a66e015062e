/*
 * Contour as an ordered point array; record equality compares the array reference, not its
 * contents.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitContour(RevitPoint[] Points);
