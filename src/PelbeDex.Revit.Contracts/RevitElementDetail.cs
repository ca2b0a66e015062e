/*
 * Fuller element description; the type and level ids may be null.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitElementDetail(
    long Id,
    string Name,
    string Category,
    long? TypeId,
    string TypeName,
    long? LevelId);
