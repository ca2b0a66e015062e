/*
 * Version number stamped into every envelope that BridgeMessage builds.
 */
namespace PelbeDex.Revit.Contracts.Bridge;
public static class BridgeProtocol { public const int Version=8; }
