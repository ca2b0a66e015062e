/*
 * Bounding box given by its minimum and maximum corner points, compared by value.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitBoundingBox(RevitPoint Min, RevitPoint Max);
