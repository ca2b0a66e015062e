using System;
using System.Linq;

namespace PelbeDex.Revit.Contracts;

public static class RevitSystemAccessKey
{
    /// <summary>Prefix carried by user-issued access keys.</summary>
    public const string AiKeyPrefix = "elteno_ai_";

    /// <summary>Shape description of a valid access key.</summary>
    public const string FormatHint = "a UUID or an elteno_ai_ token";

    /// <summary>Localized shape description for the settings UI, kept next to <see cref="FormatHint"/>.</summary>
    public const string RussianFormatHint = "UUID или токен, начинающийся с elteno_ai_";

    /// <summary>
    /// Validates and normalizes a user-supplied access key. Accepts any UUID
    /// (normalized to the canonical "D" form) or anything carrying the
    /// <see cref="AiKeyPrefix"/> token shape. Rejects blanks,
    /// whitespace-only strings, and keys containing control characters so a truncated clipboard
    /// paste cannot be persisted and silently break the next server call.
    /// </summary>
    /// <param name="raw">Candidate key; may be null or whitespace-only.</param>
    /// <param name="normalized">Receives the canonical form when this method returns
    /// <c>true</c>; empty string otherwise.</param>
    public static bool TryNormalize(string raw, out string normalized)
    {
        // Set before every early return so callers always receive a non-null string.
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string trimmed = raw.Trim();
        // Checked after trimming, so only interior control characters cause rejection.
        if (ContainsControlCharacter(trimmed))
        {
            return false;
        }

        // Any format Guid.TryParse accepts is rewritten to lowercase hyphenated "D" form.
        if (Guid.TryParse(trimmed, out Guid parsed))
        {
            normalized = parsed.ToString("D");
            return true;
        }

        // Ordinal and case-sensitive; the prefix alone with nothing after it is rejected.
        if (trimmed.StartsWith(AiKeyPrefix, StringComparison.Ordinal) && trimmed.Length > AiKeyPrefix.Length)
        {
            // Prefixed tokens are only trimmed, never case-folded, since their body is opaque.
            normalized = trimmed;
            return true;
        }

        return false;
    }

    private static bool ContainsControlCharacter(string value)
    {
        return value.Any(char.IsControl);
    }
}
