/*
 * Runs InstallationService against the temporary user folders. The tests cover installing chosen
 * years (payload files, addin manifests, a merged settings file), failures that must leave nothing
 * behind, uninstalling with and without full cleanup, and detecting year folders. Each test starts
 * from emptied folders, and the collection attribute runs these tests one at a time together with
 * the other settings tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeDex.Installer.Services;
using PelbeDex.Revit.Contracts;

namespace PelbeDex.Tests;

[Collection(UserFoldersCollection.Name)]
public sealed class InstallationServiceTests
{
    /// <summary>
    /// The key has braces, capital letters and padding so that install has to store the normalized
    /// form.
    /// </summary>
    private const string UserKey = "  {3F2504E0-4F89-11D3-9A0C-0305E82C3301} ";
    private const string NormalizedUserKey = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    private readonly InstallationService _service = new();

    public InstallationServiceTests()
    {
        UserFolders.Reset();
    }

    /// <summary>
    /// The addin manifest for each year sits under the roaming Addins folder, and the payload goes
    /// under the local app data folder.
    /// </summary>
    private static string AddinPath(string year) =>
        Path.Combine(UserFolders.RoamingAppData, "Autodesk", "Revit", "Addins", year, "PelbeDex.addin");

    private static string InstallDir(string year) =>
        Path.Combine(UserFolders.LocalAppData, "PelbeDex", "Revit", year);

    private static Dictionary<string, string> ReadSettings() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RevitSettingsDefaults.SettingsFilePath))!;

    [Fact]
    public void Install_TwoYears_ExtractsPayloadWritesManifestsAndMergesSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RevitSettingsDefaults.SettingsFilePath)!);
        // The existing settings file has an export folder, an extra LOG_LEVEL entry and an old
        // key. After install the key is replaced, the export folder is kept, LOG_LEVEL is dropped,
        // dynamic code is set to "false" and the EULA hash is added.
        File.WriteAllText(RevitSettingsDefaults.SettingsFilePath, "{\"EXPORT_DIR\": \"D:/exports\", \"LOG_LEVEL\": \"debug\", \"SYSTEM_ACCESS_KEY\": \"old\"}");
        var eulaText = InstallationService.LoadInstallerEulaText();

        _service.Install(UserKey, ["2024", "2026"]);

        Assert.Contains("ЛИЦЕНЗИОННОЕ СОГЛАШЕНИЕ", eulaText);
        foreach (var year in new[] { "2024", "2026" })
        {
            var assembly = Path.Combine(InstallDir(year), "PelbeDex.Revit.dll");
            Assert.True(File.Exists(assembly));
            Assert.Equal(eulaText, File.ReadAllText(Path.Combine(InstallDir(year), "eula.txt")));
            // The manifest names the assembly by its absolute install path.
            Assert.Contains("<Assembly>" + assembly + "</Assembly>", File.ReadAllText(AddinPath(year)));
        }

        // Only the requested years are written, so no folder or manifest appears for 2025.
        Assert.False(Directory.Exists(InstallDir("2025")));
        Assert.False(File.Exists(AddinPath("2025")));

        var settings = ReadSettings();
        // The expected hash uses the same lowercase hex SHA-256 format as the payload EULA check.
        var expectedHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(eulaText))).ToLowerInvariant();
        Assert.Equal(NormalizedUserKey, settings["SYSTEM_ACCESS_KEY"]);
        Assert.Equal(expectedHash, settings["EULA_ACCEPTED_HASH"]);
        Assert.Equal("D:/exports", settings["EXPORT_DIR"]);
        Assert.Equal("false", settings["REVIT_AGENT_ENABLE_DYNAMIC_CODE"]);
        Assert.False(settings.ContainsKey("LOG_LEVEL"));
    }

    [Fact]
    public void Install_SettingsNotSaved_Fails()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RevitSettingsDefaults.SettingsFilePath)!);
        // The existing value is a JSON boolean, not a string, and with it the install throws
        // InvalidOperationException.
        File.WriteAllText(RevitSettingsDefaults.SettingsFilePath, "{\"REVIT_AGENT_ENABLE_DYNAMIC_CODE\": true}");

        Assert.Throws<InvalidOperationException>(() => _service.Install(UserKey, ["2025"]));
    }

    [Fact]
    public void Install_RejectedToken_WritesNothing()
    {
        // A key with the wrong prefix is rejected before any file or folder is created, and the
        // error message names the expected prefix.
        var ex = Assert.Throws<InvalidOperationException>(() => _service.Install("rsnbim_ai_abc", ["2025"]));

        Assert.Contains(RevitSystemAccessKey.AiKeyPrefix, ex.Message);
        Assert.Empty(Directory.GetFileSystemEntries(UserFolders.RoamingAppData));
        Assert.Empty(Directory.GetFileSystemEntries(UserFolders.LocalAppData));
    }

    [Fact]
    public void Install_UnsupportedYear_Fails()
    {
        // Any exception type is accepted for an unsupported year, but nothing may be left on disk
        // for it.
        Assert.ThrowsAny<Exception>(() => _service.Install(NormalizedUserKey, ["2020"]));

        Assert.False(Directory.Exists(InstallDir("2020")));
        Assert.False(File.Exists(AddinPath("2020")));
    }

    [Fact]
    public void Uninstall_WithoutFullCleanup_RemovesAddinAndKeepsUserFiles()
    {
        _service.Install(NormalizedUserKey, ["2023", "2025"]);

        var result = _service.Uninstall(false);

        Assert.True(result.Succeeded);
        // Two manifests and two install folders; the registry step only warns off Windows.
        Assert.Equal(4, result.RemovedItems);
        Assert.Equal(0, result.ErrorCount);
        Assert.StartsWith("Удаление завершено. Удалено объектов: 4;", result.Summary);
        Assert.False(File.Exists(AddinPath("2023")));
        Assert.False(Directory.Exists(InstallDir("2025")));
        // Without full cleanup the settings file stays in place.
        Assert.True(File.Exists(RevitSettingsDefaults.SettingsFilePath));
    }

    [Fact]
    public void Uninstall_WithFullCleanup_AlsoRemovesSettingsExportsLogsAndWebViewCache()
    {
        _service.Install(NormalizedUserKey, ["2025"]);
        // Full cleanup is expected to remove each of these folders, so each gets a file to prove
        // that non-empty folders go too.
        var userFolders = new[]
        {
            RevitSettingsDefaults.DefaultExportDirectory,
            Path.Combine(UserFolders.RoamingAppData, "PelbeDex", "Revit", "logs"),
            Path.Combine(UserFolders.LocalAppData, "PelbeDex", "Revit", "logs"),
            Path.Combine(UserFolders.LocalAppData, "PelbeDex", "Revit", "WebView2"),
        };
        foreach (var folder in userFolders)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "file.txt"), "x");
        }

        var result = _service.Uninstall(true);

        Assert.True(result.Succeeded);
        // Manifest, install folder, settings.json, four user folders and the two emptied parents.
        Assert.Equal(9, result.RemovedItems);
        Assert.False(File.Exists(RevitSettingsDefaults.SettingsFilePath));
        // The emptied parent folders are removed as well.
        Assert.False(Directory.Exists(Path.Combine(UserFolders.RoamingAppData, "PelbeDex", "Revit")));
        Assert.False(Directory.Exists(Path.Combine(UserFolders.LocalAppData, "PelbeDex", "Revit")));
    }

    [Fact]
    public void DetectRevitYears_ListsSupportedYearFoldersSortedOrOffers2025()
    {
        // With no year folders present, 2025 is offered as the default.
        Assert.Equal(["2025"], _service.DetectRevitYears());

        // 2019 and the non-numeric "Revit" folder are dropped, and the remaining years come back
        // in ascending order.
        foreach (var folder in new[] { "2026", "2019", "2022", "Revit" })
        {
            Directory.CreateDirectory(Path.Combine(UserFolders.RoamingAppData, "Autodesk", "Revit", "Addins", folder));
        }

        Assert.Equal(["2022", "2026"], _service.DetectRevitYears());
    }
}
