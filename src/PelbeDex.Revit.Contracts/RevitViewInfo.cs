/*
 * Record describing a view by id, name, view type, scale and detail level, the last as text.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitViewInfo(
    long Id,
    string Name,
    string ViewType,
    int Scale,
    string DetailLevel);
