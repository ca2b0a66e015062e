/*
 * Eight plugin states; Ready comes first, so default(PluginState) is Ready.
 */
namespace PelbeDex.Revit.Contracts.Runtime;
public enum PluginState
{
    Ready,
    Connecting,
    NeedsConsent,
    KeyRejected,
    BackendUnreachable,
    BackendUnhealthy,
    SettingsCorrupt,
    WebViewUnavailable
}
