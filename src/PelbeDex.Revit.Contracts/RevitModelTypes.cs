/*
 * Immutable records with value-based equality carry Revit model data between components: levels,
 * summary counts, health metrics and parameter values.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitModelContextLevel(string Name, double Elevation);
public sealed record RevitModelSummary(string Title, bool IsFamily, int ElementCount, int LevelCount, int ViewCount, int RoomCount);
public sealed record RevitModelHealth(int Score, string Grade, int TotalElements, int Warnings, int InPlaceFamilies, int ImportedCad, int UnplacedRooms, int UnusedViews, int DetailLines, string[] TopWarnings, string[] Recommendations);
public sealed record RevitParameterInfo(string Name, string Value, string StorageType, bool IsReadOnly);
/// <summary>
/// Unlike RevitParameterInfo, a requested parameter change holds only a name and a string value.
/// </summary>
public sealed record RevitParameterAssignment(string Name, string Value);
