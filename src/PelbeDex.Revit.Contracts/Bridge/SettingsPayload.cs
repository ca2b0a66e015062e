/*
 * Settings record with the access key, export directories and dynamic-code flag.
 */
namespace PelbeDex.Revit.Contracts.Bridge;

public sealed record SettingsPayload(string SystemAccessKey, string ExportDirectory, string DefaultExportDirectory, bool EnableDynamicCode);
