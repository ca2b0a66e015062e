/*
 * Record describing a schedule by id, name, and its row and column counts.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitScheduleInfo(
    long Id,
    string Name,
    int RowCount,
    int ColumnCount);
