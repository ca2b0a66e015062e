/*
 * Immutable record holding a room's id, name, number, area, perimeter and level.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitRoomInfo(
    long Id,
    string Name,
    string Number,
    double Area,
    double Perimeter,
    long? LevelId);
