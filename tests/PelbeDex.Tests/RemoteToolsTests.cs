/*
 * Tests the remote tool protocol validator, the capability-flag helper and the registration
 * rejection codes. The validators return a result with IsValid and a Reason. These tests fix the
 * exact reason strings and the order in which fields are checked, so changing either breaks them.
 */
using PelbeDex.RemoteTools;

namespace PelbeDex.Tests;

public sealed class RemoteToolProtocolValidatorTests
{
    /// <summary>
    /// The tool defaults are valid, and the description argument stays empty in every case, so a
    /// blank description is not treated as an error.
    /// </summary>
    private static RemoteToolManifestItem Tool(string name = "get_levels", string version = "1", string schema = "{}") =>
        new(name, "", schema, version);

    [Fact]
    public void Manifest_ChecksVersionListAndEachItem()
    {
        // An empty tool list is valid; only a missing list is rejected.
        Assert.True(RemoteToolProtocolValidator.ValidateManifest(new(1, [Tool(), Tool("create_wall")])).IsValid);
        Assert.True(RemoteToolProtocolValidator.ValidateManifest(new(1, [])).IsValid);

        // The version is checked before the list, so version 2 with no list reports the version
        // problem.
        Assert.Equal("unsupported protocol version 2; expected 1", RemoteToolProtocolValidator.ValidateManifest(new(2, null!)).Reason);
        Assert.Equal("missing tool manifest", RemoteToolProtocolValidator.ValidateManifest(new(1, null!)).Reason);
        // A null item is found even when a valid tool comes before it.
        Assert.Equal("tool manifest contains a null item", RemoteToolProtocolValidator.ValidateManifest(new(1, [Tool(), null!])).Reason);
        // A whitespace-only name counts as unnamed. Once a name exists, the reasons for a missing
        // version or schema include it.
        Assert.Equal("tool manifest contains an unnamed tool", RemoteToolProtocolValidator.ValidateManifest(new(1, [Tool(name: " ")])).Reason);
        Assert.Equal("tool 'a' is missing a version", RemoteToolProtocolValidator.ValidateManifest(new(1, [Tool("a", version: "")])).Reason);
        Assert.Equal("tool 'a' is missing a JSON schema", RemoteToolProtocolValidator.ValidateManifest(new(1, [Tool("a", schema: "")])).Reason);
        // A null manifest throws instead of returning an invalid result.
        Assert.Throws<ArgumentNullException>(() => RemoteToolProtocolValidator.ValidateManifest(null!));
    }

    [Fact]
    public void Invocation_RequiresEveryField()
    {
        // A fully valid request; each case below blanks one field with a `with` copy to hit
        // exactly one reason.
        var valid = new RemoteToolInvocationRequest(RemoteToolProtocol.CurrentVersion, "c1", "rev-1", "get_levels", "{}");

        Assert.Equal(RemoteToolProtocolValidationResult.Valid, RemoteToolProtocolValidator.ValidateInvocation(valid));
        Assert.False(RemoteToolProtocolValidator.ValidateInvocation(valid with { ProtocolVersion = 0 }).IsValid);
        Assert.Equal("missing call ID", RemoteToolProtocolValidator.ValidateInvocation(valid with { CallId = "" }).Reason);
        // Once the call ID is known, it appears in every later reason, and whitespace counts as
        // missing.
        Assert.Equal("call 'c1' is missing revitInstanceId", RemoteToolProtocolValidator.ValidateInvocation(valid with { RevitInstanceId = " " }).Reason);
        Assert.Equal("call 'c1' is missing tool name", RemoteToolProtocolValidator.ValidateInvocation(valid with { ToolName = "" }).Reason);
        Assert.Equal("call 'c1' for tool 'get_levels' is missing arguments JSON", RemoteToolProtocolValidator.ValidateInvocation(valid with { ArgumentsJson = " " }).Reason);
    }

    [Fact]
    public void StatusUpdate_AcceptsOnlyKnownStatusValues()
    {
        // The fifth field is empty here and the update is still valid, so only the call ID, tool
        // name and status are required.
        var valid = new RemoteToolStatusUpdate(1, "c1", "create_wall", RemoteToolStatusValues.Executing, "", DateTimeOffset.UnixEpoch);

        Assert.True(RemoteToolProtocolValidator.ValidateStatusUpdate(valid).IsValid);
        Assert.True(RemoteToolProtocolValidator.ValidateStatusUpdate(valid with { Status = RemoteToolStatusValues.Blocked }).IsValid);
        Assert.Equal("missing call ID on status update", RemoteToolProtocolValidator.ValidateStatusUpdate(valid with { CallId = " " }).Reason);
        Assert.Equal("status update for call 'c1' is missing tool name", RemoteToolProtocolValidator.ValidateStatusUpdate(valid with { ToolName = "" }).Reason);
        Assert.Equal("status update for call 'c1' is missing status", RemoteToolProtocolValidator.ValidateStatusUpdate(valid with { Status = " " }).Reason);
        // Status values are checked against a fixed set: Executing and Blocked pass, and "Queued"
        // is quoted back in the reason.
        Assert.Equal("status update for call 'c1' has unsupported status 'Queued'", RemoteToolProtocolValidator.ValidateStatusUpdate(valid with { Status = "Queued" }).Reason);
    }
}

public sealed class RemoteToolCapabilityTests
{
    /// <summary>
    /// The rows mean the following. A "true" transaction flag makes a write tool even when
    /// read-only is "true". Read-only "False" makes a write tool, so case is ignored. A "true"
    /// UI-only flag overrides read-only "false". "yes" and "1" count as neither true nor false,
    /// which gives a non-write tool.
    /// </summary>
    [Theory]
    [InlineData("true", "true", null, true)]
    [InlineData(null, "False", null, true)]
    [InlineData(null, "false", "true", false)]
    [InlineData(null, "true", null, false)]
    [InlineData("yes", "1", null, false)]
    public void IsWriteTool_FollowsTheCapabilityFlags(string? requiresTransaction, string? readOnly, string? mutatesUiOnly, bool expected)
    {
        var capabilities = new Dictionary<string, string>();
        if (requiresTransaction is not null) capabilities[RemoteToolCapabilityHelper.RequiresTransactionKey] = requiresTransaction;
        if (readOnly is not null) capabilities[RemoteToolCapabilityHelper.ReadOnlyKey] = readOnly;
        if (mutatesUiOnly is not null) capabilities[RemoteToolCapabilityHelper.MutatesUiOnlyKey] = mutatesUiOnly;

        Assert.Equal(expected, RemoteToolCapabilityHelper.IsWriteTool(capabilities));
        // Null capabilities always mean a non-write tool.
        Assert.False(RemoteToolCapabilityHelper.IsWriteTool(null));
    }
}

public sealed class RegistrationRejectionTests
{
    [Fact]
    public void BuiltMessage_ParsesBackEvenWhenWrapped()
    {
        // The built message is the prefix joined to the code, then a space and fixed
        // human-readable text.
        var message = RevitRegistrationRejection.BuildMessage(RevitRegistrationRejection.AccountInactive);

        Assert.Equal("registration_rejected:account_inactive Plugin registration rejected.", message);
        // The prefix is found anywhere in the text, so a message wrapped by a handler still
        // parses. When no space follows the code, the code runs to the end of the string.
        Assert.True(RevitRegistrationRejection.TryParseCode("Socket handler threw: " + message, out var code));
        Assert.Equal(RevitRegistrationRejection.AccountInactive, code);
        Assert.True(RevitRegistrationRejection.TryParseCode("registration_rejected:invalid_request", out var atEnd));
        Assert.Equal("invalid_request", atEnd);
        Assert.Throws<ArgumentException>(() => RevitRegistrationRejection.BuildMessage(" "));
    }

    [Fact]
    public void TryParseCode_RejectsMissingPrefixOrEmptyCode()
    {
        Assert.False(RevitRegistrationRejection.TryParseCode(null, out _));
        Assert.False(RevitRegistrationRejection.TryParseCode("Plugin registration rejected.", out _));
        // A prefix followed directly by a space gives an empty code, which counts as failure, and
        // the out value is empty.
        Assert.False(RevitRegistrationRejection.TryParseCode("registration_rejected: Plugin registration rejected.", out var code));
        Assert.Equal(string.Empty, code);
    }

    [Fact]
    public void IsAccessKeyProblem_OnlyForKeyCodes()
    {
        Assert.True(RevitRegistrationRejection.IsAccessKeyProblem(RevitRegistrationRejection.InvalidAccessKey));
        Assert.True(RevitRegistrationRejection.IsAccessKeyProblem(RevitRegistrationRejection.AccountInactive));
        Assert.False(RevitRegistrationRejection.IsAccessKeyProblem(RevitRegistrationRejection.InvalidPluginToken));
        // Code matching is case-sensitive, so the uppercase form is not treated as a key problem.
        Assert.False(RevitRegistrationRejection.IsAccessKeyProblem("INVALID_ACCESS_KEY"));
    }
}
