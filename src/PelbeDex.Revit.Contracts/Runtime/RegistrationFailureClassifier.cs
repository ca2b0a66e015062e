using PelbeDex.RemoteTools;
using System;
using System.Net.Http;

namespace PelbeDex.Revit.Contracts.Runtime;

/// <summary>
/// ReasonCode is set only when the failure message held a code TryParseCode accepted.
/// </summary>
public sealed record RegistrationFailureClassification(
    PluginState State,
    string? ReasonCode,
    bool IsAccessKeyProblem);

/// <summary>
/// Turns the outcome of a plugin registration attempt into the plugin state the user should see.
///
/// A server that never answered means the backend is unreachable. A machine-readable rejection
/// reason decides between a key problem and a backend problem. A rejection without a reason is
/// treated as a key problem; anything else is an unhealthy backend.
/// </summary>
public static class RegistrationFailureClassifier
{
    /// <summary>
    /// The fallback message for a rejection that carried no machine-readable reason.
    /// </summary>
    public const string LegacyRejectionMessage = "Plugin registration rejected.";

    public static RegistrationFailureClassification Classify(bool serverAnswered, string? failureMessage)
    {
        // If the server never answered, the request did not reach an authority that could reject it.
        if (!serverAnswered)
        {
            return new RegistrationFailureClassification(PluginState.BackendUnreachable, ReasonCode: null, IsAccessKeyProblem: false);
        }

        // A specific, machine-reported reason is authoritative.
        if (RevitRegistrationRejection.TryParseCode(failureMessage, out var reasonCode))
        {
            var keyProblem = RevitRegistrationRejection.IsAccessKeyProblem(reasonCode);
            return new RegistrationFailureClassification(
                keyProblem ? PluginState.KeyRejected : PluginState.BackendUnhealthy,
                reasonCode,
                keyProblem);
        }

        // A rejection without a reason is an access-key problem, not a backend error.
        if (IsLegacyRejection(failureMessage))
        {
            return new RegistrationFailureClassification(
                PluginState.KeyRejected,
                ReasonCode: null,
                IsAccessKeyProblem: true);
        }

        // Any other answered failure, including a null or empty message, counts as a backend fault
        // and not a key fault.
        return new RegistrationFailureClassification(
            PluginState.BackendUnhealthy,
            ReasonCode: null,
            IsAccessKeyProblem: false);
    }

    /// <summary>
    /// Ordinal substring match: the phrase may be wrapped in longer text, but its case must match
    /// exactly.
    /// </summary>
    private static bool IsLegacyRejection(string? message) =>
        message is not null
        && message.IndexOf(LegacyRejectionMessage, StringComparison.Ordinal) >= 0;
}
