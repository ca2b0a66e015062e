using System;

namespace PelbeDex.RemoteTools;

/// <summary>
/// Stable registration failure codes shared by backend and plugin.
/// </summary>
/// <remarks>
/// Access-key problems are split deliberately. Backend authenticates one full
/// raw key, then plugin either clears missing/malformed key state or preserves a
/// structurally valid but revoked/inactive key so the user can still repair it.
/// Invalid returned plugin token always forces re-registration because active
/// socket last-writer-wins needs the current plugin identity.
/// </remarks>
public static class RevitRegistrationRejection
{
    /// <summary>Prefix chosen to avoid sharing text with raw JSON-RPC errors.</summary>
    public const string MessagePrefix = "registration_rejected:";

    /// <summary>Request body failed shared contract validation.</summary>
    public const string InvalidRequest = "invalid_request";

    /// <summary>Backend no longer recognizes the previous per-connection plugin token.</summary>
    public const string InvalidPluginToken = "invalid_plugin_token";

    /// <summary>Supplied access key is malformed, unknown, or not usable yet.</summary>
    public const string InvalidAccessKey = "invalid_access_key";

    /// <summary>Supplied access key maps to a disabled account.</summary>
    public const string AccountInactive = "account_inactive";

    /// <summary>
    /// Build the one message shape that plugin rejection detection understands.
    /// </summary>
    public static string BuildMessage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("Rejection code must not be empty.", nameof(code));
        }

        // The space after the code ends it for parsing, so a code must contain no whitespace or it
        // will be cut short on read.
        return MessagePrefix + code + " Plugin registration rejected.";
    }

    /// <summary>
    /// Extract rejection code when RobustWebSocket handler exception wraps it.
    /// </summary>
    public static bool TryParseCode(string? message, out string code)
    {
        code = string.Empty;
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        // The prefix is searched anywhere, not only at the start, because wrapping exceptions may
        // add text before it.
        var prefixAt = message.IndexOf(MessagePrefix, StringComparison.Ordinal);
        if (prefixAt < 0)
        {
            return false;
        }

        var start = prefixAt + MessagePrefix.Length;
        var end = start;
        // The code runs until the first whitespace or the end, e.g. "x
        // registration_rejected:account_inactive Plugin..." gives "account_inactive".
        while (end < message.Length && !char.IsWhiteSpace(message[end]))
        {
            end++;
        }

        // A prefix followed directly by whitespace or the end of the message holds no code and is
        // not a rejection.
        if (end == start)
        {
            return false;
        }

        code = message[start..end];
        return true;
    }

    /// <summary>
    /// True for problems that should not erase a structurally valid configured key.
    /// </summary>
    public static bool IsAccessKeyProblem(string code) =>
        string.Equals(code, InvalidAccessKey, StringComparison.Ordinal)
        || string.Equals(code, AccountInactive, StringComparison.Ordinal);
}
