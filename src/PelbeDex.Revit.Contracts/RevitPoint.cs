/*
 * Immutable record holding a point's X, Y and Z coordinates.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitPoint(double X, double Y, double Z);
