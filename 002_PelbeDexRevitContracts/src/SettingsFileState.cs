namespace PelbeDex.Revit.Contracts;
/// <summary>
/// Outcome of ensuring a settings file exists on disk.
/// </summary>
public enum SettingsFileState{AlreadyExists,Created,Failed}
