/*
 * Revit version checks: each parses the version string as an integer, yields false for non-numeric
 * input, and tests an inclusive range.
 */
namespace PelbeDex.Revit.Contracts.Runtime
{
    public static class RevitStartupPolicy
    {
        public static bool RequiresExplicitPaneActivation(string revitVersionNumber)
        {
            return int.TryParse(revitVersionNumber, out var version) && version >= 2021 && version <= 2024;
        }

        public static bool RequiresModelessWindowChat(string revitVersionNumber)
        {
            return int.TryParse(revitVersionNumber, out var version) && version >= 2021 && version <= 2022;
        }

        public static bool ShouldReuseExistingModelessWindow(string revitVersionNumber, bool windowIsOpen)
        {
            // Example: "2023" with an open window returns false, since modeless chat covers only
            // 2021 to 2022.
            return windowIsOpen && RequiresModelessWindowChat(revitVersionNumber);
        }
    }
}
