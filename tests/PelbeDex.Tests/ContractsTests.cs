/*
 * Tests the contract helpers: access key normalization, EULA lookup inside a zipped payload,
 * settings file creation and reset, and the bridge message factories. The settings tests share the
 * user-folders collection, and their constructor empties those folders, so each test starts with
 * no settings file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PelbeDex.Revit.Contracts;
using PelbeDex.Revit.Contracts.Bridge;

namespace PelbeDex.Tests;

public sealed class AccessKeyTests
{
    /// <summary>
    /// A braced uppercase UUID comes back lowercase and without braces, while a prefixed token is
    /// only trimmed and keeps its letter case.
    /// </summary>
    [Theory]
    [InlineData("{3F2504E0-4F89-11D3-9A0C-0305E82C3301}", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    [InlineData("  elteno_ai_AbC123 \n", "elteno_ai_AbC123")]
    public void TryNormalize_AcceptsUuidInAnyFormAndPrefixedToken(string raw, string expected)
    {
        Assert.True(RevitSystemAccessKey.TryNormalize(raw, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Whitespace only, the bare prefix, a tab inside the token and a different prefix all fail,
    /// and each failure returns an empty string in the out value.
    /// </summary>
    [Theory]
    [InlineData("   ")]
    [InlineData("elteno_ai_")]
    [InlineData("elteno_ai_ab\tc")]
    [InlineData("rsnbim_ai_abc")]
    public void TryNormalize_RejectsBlankBarePrefixWrongPrefixAndInnerControlCharacters(string raw)
    {
        Assert.False(RevitSystemAccessKey.TryNormalize(raw, out var normalized));
        Assert.Equal(string.Empty, normalized);
    }
}

public sealed class PayloadEulaTests
{
    /// <summary>
    /// The archive is disposed before ToArray so that the zip directory is written. The UTF-8
    /// encoder is created without a BOM, so the entry bytes are exactly the text that the hash test
    /// expects.
    /// </summary>
    private static byte[] Payload(params (string Path, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (path, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }

        return memory.ToArray();
    }

    [Fact]
    public void SharedText_IsShownAndAcceptedWithItsHash()
    {
        // The nested eula.txt has different text but does not cause a conflict. Only the file
        // directly under each year folder takes part, and the DLL entry is ignored.
        var payload = Payload(
            ("payload/2024/eula.txt", "Соглашение"),
            ("payload/2025/eula.txt", "Соглашение"),
            ("payload/2025/nested/eula.txt", "Другое"),
            ("payload/2025/PelbeDex.Revit.dll", "dll"));

        // Year strings are trimmed and blank ones are skipped, so " 2025" matches its folder and
        // "" is ignored.
        var accepted = RevitPayloadEula.ResolveAccepted(payload, [" 2025", "2024", ""]);

        Assert.Equal("Соглашение", RevitPayloadEula.GetDisplayText(payload));
        Assert.Equal("Соглашение", accepted.Text);
        // The accepted hash is the lowercase hex SHA-256 of the text's UTF-8 bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Соглашение"))).ToLowerInvariant(), accepted.Hash);
    }

    [Fact]
    public void DifferentTextsMissingYearAndNoYears_AreRejected()
    {
        var differing = Payload(("payload/2024/eula.txt", "A"), ("payload/2025/eula.txt", "B"));
        var blankOnly = Payload(("payload/2024/eula.txt", "  "));

        // Different texts fail both for display and for accepting both years. Accepting only 2024
        // succeeds with "A". A missing year or a whitespace-only EULA gives FileNotFoundException,
        // and a list of only blank years gives ArgumentException.
        Assert.Throws<InvalidOperationException>(() => RevitPayloadEula.GetDisplayText(differing));
        Assert.Throws<InvalidOperationException>(() => RevitPayloadEula.ResolveAccepted(differing, ["2024", "2025"]));
        Assert.Equal("A", RevitPayloadEula.ResolveAccepted(differing, ["2024"]).Text);
        Assert.Throws<FileNotFoundException>(() => RevitPayloadEula.ResolveAccepted(differing, ["2026"]));
        Assert.Throws<FileNotFoundException>(() => RevitPayloadEula.GetDisplayText(blankOnly));
        Assert.Throws<ArgumentException>(() => RevitPayloadEula.ResolveAccepted(differing, [" ", ""]));
    }
}

[Collection(UserFoldersCollection.Name)]
public sealed class SettingsFileTests
{
    public SettingsFileTests()
    {
        UserFolders.Reset();
    }

    [Fact]
    public void EnsureFileExists_CreatesDefaultsAndLeavesAnExistingFile()
    {
        Assert.Equal(SettingsFileState.Created, RevitSettingsDefaults.EnsureFileExists());
        Assert.Equal(RevitSettingsDefaults.DefaultJson, File.ReadAllText(RevitSettingsDefaults.SettingsFilePath));

        // EnsureFileExists does not check the contents, so invalid JSON survives a second call
        // untouched.
        File.WriteAllText(RevitSettingsDefaults.SettingsFilePath, "{ broken");

        Assert.Equal(SettingsFileState.AlreadyExists, RevitSettingsDefaults.EnsureFileExists());
        Assert.Equal("{ broken", File.ReadAllText(RevitSettingsDefaults.SettingsFilePath));
    }

    [Fact]
    public void TryResetToDefaults_MovesTheOldFileToABrokenBackupAndWritesDefaults()
    {
        // With no file present, a reset still succeeds and reports no backup.
        Assert.True(RevitSettingsDefaults.TryResetToDefaults(out var noBackup, out _));
        Assert.Null(noBackup);
        File.WriteAllText(RevitSettingsDefaults.SettingsFilePath, "{ broken");

        Assert.True(RevitSettingsDefaults.TryResetToDefaults(out var firstBackup, out var error));
        // The second reset backs up the defaults written by the first reset. The two backups get
        // different ".broken-" names, so the second does not overwrite the broken copy.
        Assert.True(RevitSettingsDefaults.TryResetToDefaults(out var secondBackup, out _));

        Assert.Null(error);
        Assert.StartsWith(RevitSettingsDefaults.SettingsFilePath + ".broken-", firstBackup);
        Assert.NotEqual(firstBackup, secondBackup);
        Assert.Equal("{ broken", File.ReadAllText(firstBackup!));
        Assert.Equal(RevitSettingsDefaults.DefaultJson, File.ReadAllText(secondBackup!));
        Assert.Equal(RevitSettingsDefaults.DefaultJson, File.ReadAllText(RevitSettingsDefaults.SettingsFilePath));
    }
}

public sealed class BridgeMessageTests
{
    [Fact]
    public void Factories_StampVersionTypeAndPayload()
    {
        var status = BridgeMessage.Status(AgentStates.Streaming, "m1");
        var prompt = BridgeMessage.Prompt("m2", "Привет", "chat-1");
        var settings = BridgeMessage.Settings("key", "D:/out", "C:/default", enableDynamicCode: true);

        // The envelopes are compared by value: the protocol version, a lowercase type string and
        // the payload fields in order.
        Assert.Equal(new BridgeEnvelope<StatusPayload>(BridgeProtocol.Version, "status", new StatusPayload("streaming", "m1")), status);
        Assert.Equal(new BridgeEnvelope<PromptPayload>(BridgeProtocol.Version, "prompt", new PromptPayload("m2", "Привет", "chat-1")), prompt);
        Assert.Equal(new BridgeEnvelope<SettingsPayload>(BridgeProtocol.Version, "settings", new SettingsPayload("key", "D:/out", "C:/default", true)), settings);
        Assert.Equal(BridgeMessageTypes.FilePicked, BridgeMessage.FilePicked(cancelled: true, "p1").Type);
        Assert.Equal(BridgeMessageTypes.ToolResult, BridgeMessage.ToolResult("m3", "c1", result: "ok").Type);
        Assert.Equal(BridgeMessageTypes.ChatDeleted, BridgeMessage.ChatDeleted("chat-1").Type);
    }
}
