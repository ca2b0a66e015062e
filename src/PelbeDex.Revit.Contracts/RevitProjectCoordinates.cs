/*
 * Immutable record holding project position offsets, elevation and the angle to true north.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitProjectCoordinates(double EastWest, double NorthSouth, double Elevation, double AngleToTrueNorth);
