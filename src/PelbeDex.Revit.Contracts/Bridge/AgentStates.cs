/*
 * String constants naming the agent activity states: idle, thinking, streaming, done, cancelled.
 */
namespace PelbeDex.Revit.Contracts.Bridge;
public static class AgentStates
{
    public const string Idle="idle";
    public const string Thinking="thinking";
    public const string Streaming="streaming";
    public const string Done="done";
    public const string Cancelled="cancelled";
}
