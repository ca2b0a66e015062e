/*
 * Predicates for a WebView host that compare chat session tokens ordinally and navigation ids
 * numerically.
 */
using System;

namespace PelbeDex.Revit.Contracts.Runtime
{
    public static class WebViewNavigationPolicy
    {
        public static bool ShouldCoalesceReadyNavigation(string selectedChatSessionToken, string currentChatSessionToken)
        {
            // A null or blank current token yields false even if the selected token equals it.
            return !string.IsNullOrWhiteSpace(currentChatSessionToken)
                && string.Equals(selectedChatSessionToken, currentChatSessionToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Ignores completion notifications from a navigation other than
        /// the currently active one.
        /// </summary>
        public static bool IsSupersededNavigation(ulong completedNavigationId, ulong activeNavigationId)
        {
            // An active id of zero always yields false; completed 3 against active 5 yields true.
            return activeNavigationId != 0 && completedNavigationId != activeNavigationId;
        }
    }
}
