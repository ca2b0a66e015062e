/*
 * Immutable record holding a roof's id, type, area, optional slope and level.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitRoofProperties(
    long Id,
    string TypeName,
    double Area,
    double? Slope,
    long? LevelId);
