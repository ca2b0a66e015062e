/*
 * Decides from string-valued capability metadata whether a tool writes. A true requiresTransaction
 * flag always counts as a write. Otherwise only an explicit readOnly of false counts, unless
 * mutatesUiOnly is also true.
 */
namespace PelbeDex.RemoteTools;

public static class RemoteToolCapabilityHelper
{
    public const string ReadOnlyKey = "readOnly";
    public const string RequiresTransactionKey = "requiresTransaction";
    public const string MutatesUiOnlyKey = "mutatesUiOnly";

    public static bool IsWriteTool(IReadOnlyDictionary<string, string>? capabilities)
    {
        if (capabilities == null)
        {
            return false;
        }

        // This check runs before readOnly is read, so requiresTransaction=true wins even over
        // readOnly=true.
        if (TryReadBoolean(capabilities, RequiresTransactionKey, out var requiresTransaction) &&
            requiresTransaction)
        {
            return true;
        }

        // A missing or unparsable readOnly is treated as read-only; for example, an empty map or
        // readOnly="yes" returns false.
        if (!TryReadBoolean(capabilities, ReadOnlyKey, out var readOnly))
        {
            return false;
        }

        if (readOnly)
        {
            return false;
        }

        return !(TryReadBoolean(capabilities, MutatesUiOnlyKey, out var mutatesUiOnly) && mutatesUiOnly);
    }

    private static bool TryReadBoolean(
        IReadOnlyDictionary<string, string> capabilities,
        string key,
        out bool value)
    {
        // bool.TryParse accepts only true or false in any letter case; any other value counts as
        // absent.
        if (capabilities.TryGetValue(key, out var raw) && bool.TryParse(raw, out value))
        {
            return true;
        }

        value = false;
        return false;
    }
}
