/*
 * Settings save result: an Ok flag plus error text defaulting to null.
 */
namespace PelbeDex.Revit.Contracts.Bridge;

public sealed record SettingsSavedPayload(bool Ok, string Error = null);
