/*
 * Record pairing column headers with rows, each row an array of cell strings.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitScheduleData(
    string[] Headers,
    string[][] Rows);
