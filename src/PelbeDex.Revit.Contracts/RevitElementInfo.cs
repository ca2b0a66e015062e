/*
 * Minimal element summary holding only id, name and category.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitElementInfo(long Id, string Name, string Category);
