/*
 * Family type summary pairing its id and name with family and category.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitFamilyTypeInfo(long Id, string Family, string Name, string Category);
