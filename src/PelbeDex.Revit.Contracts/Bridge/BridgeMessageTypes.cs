/*
 * Wire type names for bridge messages, written in snake_case behind PascalCase identifiers.
 */
namespace PelbeDex.Revit.Contracts.Bridge;
public static class BridgeMessageTypes
{
    /// <summary>
    /// Changing any value here changes the type text that every envelope using it carries.
    /// </summary>
    public const string Prompt="prompt",PickFile="pick_file",Cancel="cancel",ListChats="list_chats",NewChat="new_chat",OpenChat="open_chat",DeleteChat="delete_chat",UiTool="ui_tool",GetSettings="get_settings",SaveSettings="save_settings",OpenPath="open_path";
    public const string FilePicked="file_picked",Settings="settings",SettingsSaved="settings_saved",UiToolResult="ui_tool_result",Token="token",ToolCall="tool_call",ToolResult="tool_result",Status="status",Error="error",Usage="usage",Chats="chats",ChatHistory="chat_history",ChatCreated="chat_created",ChatDeleted="chat_deleted";
}
