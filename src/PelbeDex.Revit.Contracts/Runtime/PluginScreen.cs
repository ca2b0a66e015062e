/*
 * Four plugin screens; the default value of the enum is Connecting.
 */
namespace PelbeDex.Revit.Contracts.Runtime;
public enum PluginScreen
{
    Connecting,
    AccessKeyNeeded,
    ServiceUnavailable,
    LocalActionNeeded
}
