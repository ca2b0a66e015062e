using System;

namespace PelbeDex.Revit.Contracts.Runtime;

/// <summary>
/// One immutable observation of the plugin's connection lifecycle.
///
/// This is pure data with no Revit, WPF, or WebView2 types, so the lifecycle contract — states,
/// screens, and controls — is unit-testable.
/// </summary>
public sealed record PluginStateSnapshot
{
    /// <summary>
    /// Private so that every snapshot comes from a named factory, which fixes the message and the
    /// rejection count for its state.
    /// </summary>
    private PluginStateSnapshot(
        PluginState state,
        string message,
        string? detail,
        int consecutiveKeyRejections)
    {
        State = state;
        Message = message;
        Detail = detail;
        ConsecutiveKeyRejections = consecutiveKeyRejections;
    }

    public PluginState State { get; }

    /// <summary>
    /// The short, user-facing statement of the current state.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// An optional elaboration of the state.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// How many consecutive times the server has rejected the stored key during the current attempt
    /// series.
    /// </summary>
    public int ConsecutiveKeyRejections { get; }

    /// <summary>
    /// Ready is the only state the presenter refuses to map; callers check this before asking for a
    /// screen.
    /// </summary>
    public bool IsReady => State == PluginState.Ready;

    /// <summary>
    /// True for states that put the plugin in front of the user as a screen with a command to run
    /// (<see cref="PluginScreenPresenter"/>), as opposed to states that just say "connecting" while
    /// retrying on its own.
    /// </summary>
    public bool RequiresUserAction =>
        State is PluginState.NeedsConsent
            or PluginState.KeyRejected
            or PluginState.SettingsCorrupt
            or PluginState.WebViewUnavailable;

    public static PluginStateSnapshot Ready() => new(
        PluginState.Ready,
        "Connected to the PelbeDex backend.",
        detail: null,
        consecutiveKeyRejections: 0);

    /// <summary>
    /// The rejection count is carried through Connecting so the screen can show which attempt of
    /// the series this is.
    /// </summary>
    public static PluginStateSnapshot Connecting(int consecutiveKeyRejections = 0, string? detail = null) => new(
        PluginState.Connecting,
        "Connecting to the PelbeDex backend…",
        detail,
        consecutiveKeyRejections);

    /// <summary>
    /// States that need the user to act start the rejection count over at zero.
    /// </summary>
    public static PluginStateSnapshot NeedsConsent(string? detail = null) => new(
        PluginState.NeedsConsent,
        "Accept the license agreement and enter your access key to start.",
        detail,
        consecutiveKeyRejections: 0);

    public static PluginStateSnapshot KeyRejected(int consecutiveKeyRejections, string? detail = null) => new(
        PluginState.KeyRejected,
        "The server rejected this access key. Enter a different key.",
        detail,
        consecutiveKeyRejections);

    /// <summary>
    /// Backend failures keep the running rejection count, so a service outage does not reset the
    /// key-rejection series.
    /// </summary>
    public static PluginStateSnapshot BackendUnreachable(string? detail = null, int consecutiveKeyRejections = 0) => new(
        PluginState.BackendUnreachable,
        "The PelbeDex backend is not responding. Retrying automatically.",
        detail,
        consecutiveKeyRejections);

    public static PluginStateSnapshot BackendUnhealthy(string? detail = null, int consecutiveKeyRejections = 0) => new(
        PluginState.BackendUnhealthy,
        "The PelbeDex backend reported an error. This is not a problem with your key.",
        detail,
        consecutiveKeyRejections);

    public static PluginStateSnapshot SettingsCorrupt(string? detail = null) => new(
        PluginState.SettingsCorrupt,
        "The PelbeDex settings file could not be read. Reset it to defaults to continue.",
        detail,
        consecutiveKeyRejections: 0);

    public static PluginStateSnapshot WebViewUnavailable(string? detail = null) => new(
        PluginState.WebViewUnavailable,
        "The Microsoft Edge WebView2 Runtime is required to show the chat. Install it, then check again.",
        detail,
        consecutiveKeyRejections: 0);

    /// <summary>
    /// Maps a failed connection attempt, plus how many key rejections the series has seen, to the
    /// state the user should see.
    /// </summary>
    public static PluginStateSnapshot ForFailure(PluginState state, string? detail, int consecutiveKeyRejections) => state switch
    {
        PluginState.KeyRejected => KeyRejected(consecutiveKeyRejections, detail),
        PluginState.BackendUnhealthy => BackendUnhealthy(detail, consecutiveKeyRejections),
        PluginState.BackendUnreachable => BackendUnreachable(detail, consecutiveKeyRejections),
        PluginState.Connecting => Connecting(consecutiveKeyRejections, detail),
        _ => throw new ArgumentOutOfRangeException(
            nameof(state),
            state,
            "ForFailure covers connection outcomes only; use the dedicated factory for this state.")
    };
}
