/*
 * Sealed positional records carry Revit model data as plain values: levels, line segments, links,
 * materials, material quantities, geometry summaries and a model context snapshot.
 */
using System.Collections.Generic;
using PelbeDex.RemoteTools;

namespace PelbeDex.Revit.Contracts;

public sealed record RevitLevelInfo(long Id, string Name, double Elevation);

public sealed record RevitLineSegment(RevitPoint Start, RevitPoint End);

public sealed record RevitLinkInfo(long Id, string Name, string Status);

/// <summary>
/// Record equality compares Levels and CategoryCounts by reference, so two contexts whose
/// collections hold equal contents in separate instances are not equal.
/// </summary>
public sealed record RevitModelContext(
    string DocumentTitle,
    string ActiveViewName,
    string ActiveViewType,
    int SelectionCount,
    IReadOnlyList<RevitModelContextLevel> Levels,
    IReadOnlyDictionary<string, int> CategoryCounts
);

public sealed record RevitMaterialInfo(long Id, string Name);

public sealed record RevitMaterialQuantity(long MaterialId, string MaterialName, double Area, double Volume);

public sealed record RevitGeometrySummary(
    int SolidCount,
    int FaceCount,
    int EdgeCount,
    double Volume,
    RevitBoundingBox Bounds
);
