/*
 * Installs and removes a Revit add-in for the current user from a zip archive embedded in the
 * executing assembly. Install checks the user token and refuses to run while a Revit process
 * exists. For each chosen year it wipes and re-extracts that year's payload under local app data
 * and writes a .addin manifest pointing at the extracted assembly. It then merges the token and
 * the accepted EULA hash into the settings JSON and registers an HKCU uninstall entry. Uninstall
 * goes through every supported year, optionally clears settings, logs, exports and WebView2 cache,
 * and returns counts of removals, warnings and errors; all progress goes out through LogMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using PelbeDex.Revit.Contracts;

namespace PelbeDex.Installer.Services;

public class InstallationService
{
    /// <summary>
    /// Years this installer accepts. Install rejects any other selected year, DetectRevitYears
    /// keeps only folder names in this set, and Uninstall sweeps all of them whether or not they
    /// were installed. The ordinal comparer needs an exact match, so "2024" matches but " 2024"
    /// does not.
    /// </summary>
    private static readonly HashSet<string> SupportedRevitYears = new(StringComparer.Ordinal)
    {
        "2021",
        "2022",
        "2023",
        "2024",
        "2025",
        "2026",
        "2027",
    };

    /// <summary>
    /// RegisterInUninstall spells this same name out in its own key path, and the removal log
    /// message repeats it, so all of them must change together.
    /// </summary>
    private const string UninstallRegistryKeyName = "PelbeDexRevit";
    /// <summary>
    /// Removed on every install after the defaults are merged, so a key listed here is dropped even
    /// if a default would have added it. Matching is case-insensitive because the merged dictionary
    /// uses OrdinalIgnoreCase.
    /// </summary>
    private static readonly string[] ObsoleteSettingsKeys =
    [
        "SERVER_BASE_URL",
        "SERVER_PLUGIN_AUTH_TOKEN",
        "SERVER_RECONNECT_INITIAL_DELAY_SECONDS",
        "SERVER_RECONNECT_MAX_DELAY_SECONDS",
        "LOG_LEVEL",
    ];

    /// <summary>
    /// Carries every progress, warning and error line from install and uninstall. With no
    /// subscriber the messages are simply dropped.
    /// </summary>
    public event Action<string>? LogMessage;

    private void Log(string message)
    {
        LogMessage?.Invoke(message);
    }

    /// <summary>
    /// Looks for any process named "Revit". If the process list cannot be read, the failure is
    /// logged and treated as "not running", so Install and Uninstall go ahead.
    /// </summary>
    public bool IsRevitRunning()
    {
        try
        {
            var procs = Process.GetProcessesByName("Revit");
            return procs.Length > 0;
        }
        catch (Exception ex)
        {
            Log($"[WARN] Не удалось проверить запущенные процессы Revit: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns supported years that have a folder under the roaming Revit Addins directory, sorted
    /// ascending. For example, folders 2019, 2023 and 2025 give ["2023", "2025"]. If nothing
    /// matches, or enumeration throws before any match, the fixed year "2025" is returned instead,
    /// so the list is never empty.
    /// </summary>
    public List<string> DetectRevitYears()
    {
        var detected = new List<string>();
        try
        {
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var addinsRoot = Path.Combine(roamingAppData, "Autodesk", "Revit", "Addins");
            if (Directory.Exists(addinsRoot))
            {
                var dirs = Directory.GetDirectories(addinsRoot);
                foreach (var dir in dirs)
                {
                    var year = Path.GetFileName(dir);
                    if (SupportedRevitYears.Contains(year))
                    {
                        detected.Add(year);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log($"[ERROR] Ошибка при автодетекте версий Revit: {ex.Message}");
        }

        if (detected.Count == 0)
        {
            detected.Add("2025");
        }

        detected.Sort();
        return detected;
    }

    /// <summary>
    /// The token and running-Revit checks come before any file is touched. Years are validated one
    /// at a time inside the loop, so an unsupported year listed after a supported one throws only
    /// after the earlier years have been extracted and given manifests.
    /// </summary>
    public void Install(
        string userToken,
        List<string> selectedYears)
    {
        Log("=== Начало установки PelbeDex для Revit ===");

        // The normalized token, not the raw input, is what gets stored under SYSTEM_ACCESS_KEY
        // further down.
        if (!RevitSystemAccessKey.TryNormalize(userToken, out var normalizedUserToken))
        {
            Log("[WARN] User Token validation failed; expected UUID or elteno_ai_ token.");
            throw new InvalidOperationException("User Token должен быть UUID или начинаться с elteno_ai_.");
        }

        if (IsRevitRunning())
        {
            throw new InvalidOperationException("Обнаружен запущенный процесс Revit. Пожалуйста, закройте Revit перед продолжением.");
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // This check comes after the Revit check, so an empty selection made while Revit is open
        // reports the Revit error first.
        if (selectedYears.Count == 0)
        {
            throw new InvalidOperationException("Не выбрана ни одна версия Revit для установки.");
        }

        // The archive is read into memory once and reused for the EULA lookup and for every year's
        // extraction. Both calls run before any year is extracted, so a failure here leaves the
        // disk untouched.
        var payloadBytes = LoadPayloadArchive();
        var acceptedEula = RevitPayloadEula.ResolveAccepted(payloadBytes, selectedYears);
        Log($"Verified installer EULA from payload; years={string.Join(",", selectedYears)}; eulaHashResolved=True.");
        Log($"Выбранные версии Revit: {string.Join(", ", selectedYears)}.");
        foreach (var year in selectedYears)
        {
            if (!SupportedRevitYears.Contains(year))
            {
                throw new InvalidOperationException($"Revit {year} не поддерживается этим установщиком.");
            }

            var installDir = Path.Combine(localAppData, "PelbeDex", "Revit", year);
            Log($"Resolved install root: {installDir}");
            Log($"Распаковка файлов для Revit {year}; source=payload/{year}; destination={installDir}");
            // The old folder is wiped so that files no longer in the payload do not linger. If the
            // delete fails, only a warning is logged, and extraction then overwrites files in
            // place while leaving any extra files behind.
            if (Directory.Exists(installDir))
            {
                try
                {
                    Directory.Delete(installDir, true);
                }
                catch (Exception ex)
                {
                    Log($"[WARN] Не удалось очистить папку перед распаковкой: {ex.Message}");
                }
            }
            Directory.CreateDirectory(installDir);
            ExtractYearPayload(payloadBytes, year, installDir);
            Log($"Распаковка для Revit {year} успешно завершена.");

            // 2. Create add-in manifest under Roaming/Autodesk/Revit/Addins/<year>/PelbeDex.addin
            var addinsDir = Path.Combine(appData, "Autodesk", "Revit", "Addins", year);
            Directory.CreateDirectory(addinsDir);
            var addinPath = Path.Combine(addinsDir, "PelbeDex.addin");
            var revitAssembly = Path.Combine(installDir, "PelbeDex.Revit.dll");
            // Extraction counts any file under the year's folder as success, so the main assembly
            // is checked separately before the manifest refers to it.
            if (!File.Exists(revitAssembly))
            {
                throw new FileNotFoundException($"Payload для Revit {year} не содержит PelbeDex.Revit.dll.", revitAssembly);
            }

            Log($"Создание Revit-манифеста для Revit {year}: {addinPath}");

            // XML-special characters in the path are escaped, so a user folder containing "&"
            // becomes "&amp;" and the manifest stays well-formed.
            var escapedAssemblyPath = SecurityElement.Escape(revitAssembly);
            var addinContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                               "<RevitAddIns>\n" +
                               "  <AddIn Type=\"Application\">\n" +
                               "    <Name>PelbeDex</Name>\n" +
                               "    <Assembly>" + escapedAssemblyPath + "</Assembly>\n" +
                               "    <AddInId>847028db-61d4-4d8b-91a8-6152dc41f891</AddInId>\n" +
                               "    <FullClassName>PelbeDex.Revit.RevitApp</FullClassName>\n" +
                               "    <VendorId>PelbeDex</VendorId>\n" +
                               "    <VendorDescription>Server-backed AI assistant for Revit.</VendorDescription>\n" +
                               "  </AddIn>\n" +
                               "</RevitAddIns>";

            // Any existing manifest for this year is overwritten.
            File.WriteAllText(addinPath, addinContent, Encoding.UTF8);
            Log($"Манифест Revit {year} успешно создан; assembly={revitAssembly}.");
        }

        // 3. Settings
        Log("Настройка конфигурационного файла settings.json...");
        try
        {
            RevitSettingsDefaults.EnsureFileExists();
            var settingsFile = RevitSettingsDefaults.SettingsFilePath;
            var existing = File.ReadAllText(settingsFile);
            // A JSON literal null comes back as null and is replaced with an empty map. A
            // non-string value makes Deserialize throw, which lands in the catch below and aborts
            // the install.
            var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(existing)
                           ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The copy uses case-insensitive keys so that default filling and obsolete-key removal
            // match whatever casing the file uses. If the file holds two keys that differ only in
            // case, this constructor throws ArgumentException and the install fails.
            var merged = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
            var removedObsoleteKeys = new List<string>();

            // Defaults only fill gaps, so values the user already has survive a reinstall. For
            // example, a file {"a":"1"} with defaults a=2 and b=3 ends up with a=1 and b=3.
            foreach (var (key, value) in RevitSettingsDefaults.DefaultValues)
            {
                if (!merged.ContainsKey(key))
                {
                    merged[key] = value;
                }
            }

            // These two keys are always overwritten, so reinstalling with a new token replaces the
            // old one.
            merged["SYSTEM_ACCESS_KEY"] = normalizedUserToken;
            merged["EULA_ACCEPTED_HASH"] = acceptedEula.Hash;
            foreach (var obsoleteKey in ObsoleteSettingsKeys)
            {
                if (merged.Remove(obsoleteKey))
                {
                    removedObsoleteKeys.Add(obsoleteKey);
                }
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
            };
            // The whole file is rewritten from the merged map, so the file's original formatting
            // is not kept.
            var output = JsonSerializer.Serialize(merged, options);
            File.WriteAllText(settingsFile, output, Encoding.UTF8);
            Log($"settings.json updated; path={settingsFile}; systemAccessKeySaved=True; eulaAcceptedHashSaved=True; removedObsoleteKeys={FormatKeyList(removedObsoleteKeys)}.");
            Log($"Ключ пользователя успешно сохранен в: {settingsFile}");
        }
        catch (Exception ex)
        {
            // Without the saved key and EULA hash the add-in cannot authenticate, so the install
            // fails here; only a registry failure below is a warning.
            Log($"[ERROR] Не удалось обновить settings.json: {ex.Message}");
            throw new InvalidOperationException($"Не удалось сохранить ключ пользователя в settings.json: {ex.Message}", ex);
        }

        // 4. Register in Uninstall list (HKCU)
        Log("Регистрация программы в панели управления Windows...");
        try
        {
            // A registry failure is caught and logged only, and the install still reports success.
            RegisterInUninstall();
            Log("Регистрация деинсталлятора выполнена успешно.");
        }
        catch (Exception ex)
        {
            Log($"[WARN] Не удалось зарегистрировать программу в Uninstall: {ex.Message}");
        }

        Log("=== Установка успешно завершена! ===");
    }

    /// <summary>
    /// Reads the embedded archive again on each call to produce the EULA text for display.
    /// </summary>
    internal static string LoadInstallerEulaText()
    {
        return RevitPayloadEula.GetDisplayText(LoadPayloadArchive());
    }

    /// <summary>
    /// Copies the "PayloadZip" manifest resource into a byte array. A missing resource throws
    /// FileNotFoundException before anything is extracted.
    /// </summary>
    private static byte[] LoadPayloadArchive()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("PayloadZip");
        if (stream is null)
        {
            throw new FileNotFoundException("Встроенный ресурс плагина payload.zip не найден в инсталляторе.");
        }

        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    /// <summary>
    /// Extracts only entries under payload/&lt;year&gt;/ into installDir, keeping their subfolders.
    /// It throws if no file ends up extracted.
    /// </summary>
    private void ExtractYearPayload(byte[] payloadBytes, string year, string installDir)
    {
        var prefix = $"payload/{year}/";
        var extractedFiles = 0;

        using var payloadStream = new MemoryStream(payloadBytes, writable: false);
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        // A trailing separator is appended so the prefix test below cannot accept a sibling folder
        // such as ...\2025-old when the root is ...\2025.
        var normalizedRoot = Path.GetFullPath(installDir);
        if (!normalizedRoot.EndsWith(Path.DirectorySeparatorChar))
        {
            normalizedRoot += Path.DirectorySeparatorChar;
        }

        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalized so entries stored with Windows separators still match the
            // prefix. The entry equal to the prefix itself, the year folder, is skipped.
            var relativePath = entry.FullName.Replace('\\', '/');
            if (!relativePath.StartsWith(prefix, StringComparison.Ordinal) || relativePath.Length == prefix.Length)
            {
                continue;
            }

            var pathInArchive = relativePath[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath resolves ".." segments. For example, payload/2025/../../x.dll resolves
            // to ...\PelbeDex\x.dll, which is outside the root, so the check below throws and the
            // install stops.
            var destinationPath = Path.GetFullPath(Path.Combine(installDir, pathInArchive));
            if (!destinationPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Payload для Revit {year} содержит небезопасный путь: {entry.FullName}");
            }

            // Directory entries end in "/". They only create the folder and do not count toward
            // extractedFiles.
            if (relativePath.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            entry.ExtractToFile(destinationPath, overwrite: true);
            extractedFiles++;
        }

        // An archive whose year folder holds only directories also ends up here with zero files.
        if (extractedFiles == 0)
        {
            throw new FileNotFoundException($"Payload для Revit {year} не найден внутри payload.zip по пути {prefix}.");
        }

        Log($"Payload Revit {year} извлечён; files={extractedFiles}; destination={installDir}");
    }

    /// <summary>
    /// Succeeded is true exactly when ErrorCount is zero; warnings alone never make it false.
    /// </summary>
    public sealed record UninstallResult(
        bool Succeeded,
        int RemovedItems,
        int WarningCount,
        int ErrorCount)
    {
        public string Summary =>
            Succeeded
                ? $"Удаление завершено. Удалено объектов: {RemovedItems}; предупреждений: {WarningCount}."
                : $"Удаление завершено с ошибками. Удалено объектов: {RemovedItems}; предупреждений: {WarningCount}; ошибок: {ErrorCount}.";
    }

    /// <summary>
    /// Removes files for every supported year rather than just the installed ones. Paths that do
    /// not exist are skipped silently and are not counted.
    /// </summary>
    public UninstallResult Uninstall(bool fullCleanup = false)
    {
        Log("=== Начало удаления PelbeDex для Revit ===");

        if (IsRevitRunning())
        {
            throw new InvalidOperationException("Обнаружен запущенный процесс Revit. Пожалуйста, закройте Revit перед удалением плагина.");
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var removedItems = 0;
        var warningCount = 0;
        var errorCount = 0;

        foreach (var year in SupportedRevitYears)
        {
            // 1. Remove add-in manifest from %APPDATA%
            var addinPath = Path.Combine(appData, "Autodesk", "Revit", "Addins", year, "PelbeDex.addin");
            RemoveFileIfExists(addinPath, ref removedItems, ref errorCount);

            // 2. Remove installed directory under %LOCALAPPDATA%
            var installDir = Path.Combine(localAppData, "PelbeDex", "Revit", year);
            // Failures on install folders and manifests go to the error count and so make the
            // result unsuccessful.
            RemoveDirectoryIfExists(installDir, ref removedItems, ref errorCount, isCritical: true);
        }

        // Failing to delete the settings file counts as an error. The other cleanup failures here
        // count only as warnings.
        if (fullCleanup)
        {
            Log("[INFO] Full cleanup enabled; removing settings, logs, exports, and WebView2 cache for current user.");
            RemoveFileIfExists(RevitSettingsDefaults.SettingsFilePath, ref removedItems, ref errorCount);

            var exportDir = RevitSettingsDefaults.DefaultExportDirectory;
            RemoveDirectoryIfExists(exportDir, ref removedItems, ref warningCount, isCritical: false);

            var appDataLogs = Path.Combine(appData, "PelbeDex", "Revit", "logs");
            RemoveDirectoryIfExists(appDataLogs, ref removedItems, ref warningCount, isCritical: false);

            var localLogs = Path.Combine(localAppData, "PelbeDex", "Revit", "logs");
            RemoveDirectoryIfExists(localLogs, ref removedItems, ref warningCount, isCritical: false);

            var webviewDir = Path.Combine(localAppData, "PelbeDex", "Revit", "WebView2");
            RemoveDirectoryIfExists(webviewDir, ref removedItems, ref warningCount, isCritical: false);

            // The parent folders are tried last and removed only if they are empty after the
            // deletions above, so anything else left there is kept.
            RemoveDirectoryIfEmpty(Path.Combine(appData, "PelbeDex", "Revit"), ref removedItems, ref warningCount);
            RemoveDirectoryIfEmpty(Path.Combine(localAppData, "PelbeDex", "Revit"), ref removedItems, ref warningCount);
        }

        // 3. Remove registry uninstall key
        RemoveUninstallRegistryEntry(ref removedItems, ref warningCount);

        Log($"=== Удаление завершено. removed={removedItems}; warnings={warningCount}; errors={errorCount}; fullCleanup={fullCleanup} ===");
        // A failure to remove the registry key is only a warning and never makes the result
        // unsuccessful.
        return new UninstallResult(errorCount == 0, removedItems, warningCount, errorCount);
    }

    /// <summary>
    /// A failed delete increments whichever counter the caller passes in as errors.
    /// </summary>
    private void RemoveFileIfExists(string path, ref int removedItems, ref int errors)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
            removedItems++;
            Log($"[INFO] Removed file: {path}");
        }
        catch (Exception ex)
        {
            errors++;
            Log($"[ERROR] Failed to remove file {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// The caller picks which counter a failure goes into. isCritical only sets the log level, and
    /// the calls above pair the error counter with true and the warning counter with false.
    /// </summary>
    private void RemoveDirectoryIfExists(string path, ref int removedItems, ref int failures, bool isCritical)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, true);
            removedItems++;
            Log($"[INFO] Removed directory: {path}");
        }
        catch (Exception ex)
        {
            failures++;
            var level = isCritical ? "ERROR" : "WARN";
            Log($"[{level}] Failed to remove directory {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes without recursion. If something appears between the emptiness check and the delete,
    /// Delete throws and the failure is counted as a warning.
    /// </summary>
    private void RemoveDirectoryIfEmpty(string path, ref int removedItems, ref int warnings)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            var entries = Directory.GetFileSystemEntries(path);
            if (entries.Length != 0)
            {
                return;
            }

            Directory.Delete(path, false);
            removedItems++;
            Log($"[INFO] Removed empty directory: {path}");
        }
        catch (Exception ex)
        {
            warnings++;
            Log($"[WARN] Failed to remove empty directory {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the parent key writable. If the parent or the subkey is missing, the method returns
    /// without counting anything.
    /// </summary>
    private void RemoveUninstallRegistryEntry(ref int removedItems, ref int warnings)
    {
        try
        {
            using var uninstallKey = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                writable: true);

            using var existing = uninstallKey?.OpenSubKey(UninstallRegistryKeyName);
            if (uninstallKey is null || existing is null)
            {
                return;
            }

            uninstallKey.DeleteSubKeyTree(UninstallRegistryKeyName, throwOnMissingSubKey: false);
            removedItems++;
            Log("[INFO] Removed registry key: HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\PelbeDexRevit");
        }
        catch (Exception ex)
        {
            warnings++;
            Log($"[WARN] Failed to remove uninstall registry key: {ex.Message}");
        }
    }

    /// <summary>
    /// The path falls back from ProcessPath to the main module's file name and then to a bare file
    /// name. UninstallString quotes that path and passes /uninstall to the same executable.
    /// </summary>
    private void RegisterInUninstall()
    {
        var exePath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "PelbeDexInstaller.exe";
        using var uninstallKey = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelbeDexRevit");
        // CreateSubKey also opens an existing key, so a reinstall overwrites these values.
        // NoModify and NoRepair set to 1 tell Windows not to offer modify or repair for this
        // entry.
        if (uninstallKey is null)
        {
            return;
        }

        uninstallKey.SetValue("DisplayName", "PelbeDex Revit Add-in");
        uninstallKey.SetValue("UninstallString", $"\"{exePath}\" /uninstall");
        uninstallKey.SetValue("DisplayVersion", "1.0.0");
        uninstallKey.SetValue("Publisher", "PelbeDex");
        uninstallKey.SetValue("DisplayIcon", exePath);
        uninstallKey.SetValue("NoModify", 1);
        uninstallKey.SetValue("NoRepair", 1);
    }

    /// <summary>
    /// An empty list is written as "(none)", so the log never shows an empty field.
    /// </summary>
    private static string FormatKeyList(IReadOnlyCollection<string> keys)
    {
        return keys.Count == 0 ? "(none)" : string.Join(", ", keys);
    }
}
