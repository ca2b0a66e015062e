/*
 * Outcome of running code: a success flag plus result, log and error text.
 */
namespace PelbeDex.Revit.Contracts;

public sealed record RevitCodeExecutionResult(bool Success, string Result, string Log, string Error);
