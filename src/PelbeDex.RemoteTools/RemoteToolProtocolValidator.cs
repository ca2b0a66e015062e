/*
 * Checks relay protocol frames (tool manifests, status updates and invocation requests) and
 * returns the first problem found as an invalid result with a readable reason. Each frame check
 * first matches the protocol version, so a version mismatch is reported before any field problem.
 * A null frame throws ArgumentNullException. Missing or whitespace-only fields return an invalid
 * result instead. Manifest validation walks the tool list and hands each entry to the item check,
 * stopping at the first failure.
 */
namespace PelbeDex.RemoteTools;

/// <summary>
/// Strict validation for the add-in relay path. It does not silently fill invalid protocol frames with defaults.
/// </summary>
public static class RemoteToolProtocolValidator
{
    /// <summary>
    /// Only an exact match passes. If the current version were 3, both 2 and 4 would fail, and the
    /// message names both numbers.
    /// </summary>
    public static RemoteToolProtocolValidationResult ValidateProtocolVersion(int protocolVersion)
    {
        return protocolVersion == RemoteToolProtocol.CurrentVersion
            ? RemoteToolProtocolValidationResult.Valid
            : RemoteToolProtocolValidationResult.Invalid(
                $"unsupported protocol version {protocolVersion}; expected {RemoteToolProtocol.CurrentVersion}");
    }

    public static RemoteToolProtocolValidationResult ValidateManifest(RemoteToolManifest manifest)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        var version = ValidateProtocolVersion(manifest.ProtocolVersion);
        if (!version.IsValid)
        {
            return version;
        }

        // A null list is invalid, but an empty list passes because the loop below has nothing to
        // reject.
        if (manifest.Tools is null)
        {
            return RemoteToolProtocolValidationResult.Invalid("missing tool manifest");
        }

        // Returns at the first bad item, so a manifest with several faults reports only the
        // earliest in list order.
        foreach (var tool in manifest.Tools)
        {
            var validation = ValidateManifestItem(tool);
            if (!validation.IsValid)
            {
                return validation;
            }
        }

        return RemoteToolProtocolValidationResult.Valid;
    }

    /// <summary>
    /// A null item returns an invalid result rather than throwing, unlike the null checks on whole
    /// frames.
    /// </summary>
    public static RemoteToolProtocolValidationResult ValidateManifestItem(RemoteToolManifestItem tool)
    {
        if (tool is null)
        {
            return RemoteToolProtocolValidationResult.Invalid("tool manifest contains a null item");
        }

        if (string.IsNullOrWhiteSpace(tool.Name))
        {
            return RemoteToolProtocolValidationResult.Invalid("tool manifest contains an unnamed tool");
        }

        // The messages from here on quote tool.Name, which is known to be non-blank at this point.
        if (string.IsNullOrWhiteSpace(tool.Version))
        {
            return RemoteToolProtocolValidationResult.Invalid($"tool '{tool.Name}' is missing a version");
        }

        if (string.IsNullOrWhiteSpace(tool.JsonSchema))
        {
            return RemoteToolProtocolValidationResult.Invalid($"tool '{tool.Name}' is missing a JSON schema");
        }

        return RemoteToolProtocolValidationResult.Valid;
    }

    /// <summary>
    /// Message and Timestamp are not checked, and ElapsedMilliseconds may be absent.
    /// </summary>
    public static RemoteToolProtocolValidationResult ValidateStatusUpdate(RemoteToolStatusUpdate statusUpdate)
    {
        if (statusUpdate is null)
        {
            throw new ArgumentNullException(nameof(statusUpdate));
        }

        var version = ValidateProtocolVersion(statusUpdate.ProtocolVersion);
        if (!version.IsValid)
        {
            return version;
        }

        if (string.IsNullOrWhiteSpace(statusUpdate.CallId))
        {
            return RemoteToolProtocolValidationResult.Invalid("missing call ID on status update");
        }

        if (string.IsNullOrWhiteSpace(statusUpdate.ToolName))
        {
            return RemoteToolProtocolValidationResult.Invalid(
                $"status update for call '{statusUpdate.CallId}' is missing tool name");
        }

        // A blank status gets its own message here, before the lookup of accepted status words
        // below.
        if (string.IsNullOrWhiteSpace(statusUpdate.Status))
        {
            return RemoteToolProtocolValidationResult.Invalid(
                $"status update for call '{statusUpdate.CallId}' is missing status");
        }

        // The set of accepted status words is decided by RemoteToolStatusValues.IsKnown.
        if (!RemoteToolStatusValues.IsKnown(statusUpdate.Status))
        {
            return RemoteToolProtocolValidationResult.Invalid(
                $"status update for call '{statusUpdate.CallId}' has unsupported status '{statusUpdate.Status}'");
        }

        return RemoteToolProtocolValidationResult.Valid;
    }

    /// <summary>
    /// ArgumentsJson only has to be non-blank. It is not parsed here, so malformed JSON still
    /// passes.
    /// </summary>
    public static RemoteToolProtocolValidationResult ValidateInvocation(RemoteToolInvocationRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var version = ValidateProtocolVersion(request.ProtocolVersion);
        if (!version.IsValid)
        {
            return version;
        }

        // Fields are checked in a fixed order, so a request lacking both a call ID and a tool name
        // reports only the missing call ID.
        if (string.IsNullOrWhiteSpace(request.CallId))
        {
            return RemoteToolProtocolValidationResult.Invalid("missing call ID");
        }

        if (string.IsNullOrWhiteSpace(request.RevitInstanceId))
        {
            return RemoteToolProtocolValidationResult.Invalid($"call '{request.CallId}' is missing revitInstanceId");
        }

        if (string.IsNullOrWhiteSpace(request.ToolName))
        {
            return RemoteToolProtocolValidationResult.Invalid($"call '{request.CallId}' is missing tool name");
        }

        if (string.IsNullOrWhiteSpace(request.ArgumentsJson))
        {
            return RemoteToolProtocolValidationResult.Invalid(
                $"call '{request.CallId}' for tool '{request.ToolName}' is missing arguments JSON");
        }

        return RemoteToolProtocolValidationResult.Valid;
    }
}
