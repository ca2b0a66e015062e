/*
 * Immutable positional record holding a room's floor, ceiling and wall areas, and its volume.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitRoomSurfaceQuantities(
    double FloorArea,
    double CeilingArea,
    double WallArea,
    double Volume);
