using System;
using System.Collections.Generic;
using System.IO;

namespace PelbeDex.Revit.Contracts
{
    /// <summary>
    /// Outcome of EnsureFileExists; Failed covers any exception, with no detail kept.
    /// </summary>
    public enum SettingsFileState
    {
        AlreadyExists,
        Created,
        Failed,
    }

    /// <summary>
    /// Default settings values and the location of the plugin's settings file.
    /// </summary>
    public static class RevitSettingsDefaults
    {
        public const string DefaultServerBaseUrl = "https://ai-server.example";
        public const string DefaultServerReconnectInitialDelaySeconds = "2";
        public const string DefaultServerReconnectMaxDelaySeconds = "30";

        /// <summary>Ensures the settings file exists and, when missing, seeds it with defaults.</summary>
        public static SettingsFileState EnsureFileExists()
        {
            // Any IO or permission error is swallowed and reported only as Failed.
            try
            {
                // An existing file is never inspected or overwritten here, even if its contents
                // are broken.
                if (File.Exists(SettingsFilePath))
                {
                    return SettingsFileState.AlreadyExists;
                }

                // Creating the directory first lets the first run write into a fresh
                // ApplicationData folder.
                string directory = Path.GetDirectoryName(SettingsFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(SettingsFilePath, DefaultJson);
                return SettingsFileState.Created;
            }
            catch
            {
                return SettingsFileState.Failed;
            }
        }

        /// <summary>
        /// Builds the broken-backup sidecar path by appending a local timestamp (to the second)
        /// to the settings file path.
        /// </summary>
        public static string BuildBrokenBackupPath(DateTime timestampLocal)
        {
            // Invariant culture keeps the digits stable, e.g. 2024-03-05 14:07:09 gives
            // ".broken-20240305-140709".
            return SettingsFilePath + ".broken-" + timestampLocal.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Backs up a broken settings file and overwrites it with defaults, returning
        /// <c>true</c> on success. Intended for the settings UI's "reset to defaults"
        /// recovery flow.
        /// </summary>
        public static bool TryResetToDefaults(out string backupPath, out string error)
        {
            backupPath = null;
            error = null;

            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    // Two resets within the same second would collide, so numeric suffixes are
                    // tried until a free name is found.
                    string candidate = BuildBrokenBackupPath(DateTime.Now);
                    int suffix = 1;
                    while (File.Exists(candidate))
                    {
                        // The timestamp is rebuilt each pass, so a retry that crosses a second
                        // boundary can yield a different base.
                        candidate = BuildBrokenBackupPath(DateTime.Now) + "-" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        suffix++;
                    }

                    // Moving rather than copying keeps exactly one settings file in place before
                    // defaults are written.
                    File.Move(SettingsFilePath, candidate);
                    // Stays null when no file existed, so callers can tell a fresh create from a
                    // backup-and-reset.
                    backupPath = candidate;
                }

                string directory = Path.GetDirectoryName(SettingsFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(SettingsFilePath, DefaultJson);
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is surfaced; a failure after the move leaves the backup in
                // place with no new settings file.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resolved once per process from the roaming ApplicationData folder.
        /// </summary>
        public static string SettingsFilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelbeDex", "Revit", "settings.json");

        /// <summary>Default export directory; a sibling of settings.json.</summary>
        public static string DefaultExportDirectory { get; } = Path.Combine(
            Path.GetDirectoryName(SettingsFilePath) ?? string.Empty, "export");

        /// <summary>
        /// Should list the same keys and values as DefaultJson; nothing here ties the two together.
        /// </summary>
        public static IReadOnlyList<(string Key, string Value)> DefaultValues { get; } =
        [
            ("SYSTEM_ACCESS_KEY", string.Empty),
            ("EULA_ACCEPTED_HASH", string.Empty),
            ("EXPORT_DIR", string.Empty),
            ("REVIT_AGENT_ENABLE_DYNAMIC_CODE", "false"),
        ];

        /// <summary>
        /// Written verbatim by both EnsureFileExists and TryResetToDefaults.
        /// </summary>
        public static string DefaultJson { get; } =
            "{\n  \"SYSTEM_ACCESS_KEY\": \"\",\n  \"EULA_ACCEPTED_HASH\": \"\",\n  \"EXPORT_DIR\": \"\",\n  \"REVIT_AGENT_ENABLE_DYNAMIC_CODE\": \"false\"\n}\n";
    }
}
