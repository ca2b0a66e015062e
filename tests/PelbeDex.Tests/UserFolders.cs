using System.Runtime.CompilerServices;

namespace PelbeDex.Tests;

/// <summary>
/// Points the user profile at a temporary folder for the whole run, before anything resolves
/// ApplicationData (RevitSettingsDefaults fixes its path once per process). On Linux
/// Environment.GetFolderPath returns "" for a folder that does not exist, so both are created.
/// </summary>
internal static class UserFolders
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "pelbedex-tests-" + Guid.NewGuid().ToString("N"));

    public static string RoamingAppData => Path.Combine(Root, "config");

    public static string LocalAppData => Path.Combine(Root, "data");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", RoamingAppData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        Reset();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    /// <summary>Empties both user folders and leaves them in place.</summary>
    public static void Reset()
    {
        foreach (var folder in new[] { RoamingAppData, LocalAppData })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }

            Directory.CreateDirectory(folder);
        }
    }
}

/// <summary>Tests that touch the user folders or the settings file run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserFoldersCollection
{
    public const string Name = "User folders";
}
