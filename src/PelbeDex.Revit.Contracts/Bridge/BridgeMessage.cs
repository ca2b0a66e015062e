/*
 * Static factories that build each bridge message as a BridgeEnvelope with three parts: the
 * protocol version from BridgeProtocol.Version, a type name from BridgeMessageTypes, and a payload
 * record made from the method's arguments. Callers pick the factory for the message they need and
 * get back an envelope whose version and type are already set, so neither is written by hand.
 * Optional arguments default to null and go into the payload unchanged.
 */
namespace PelbeDex.Revit.Contracts.Bridge;
using System;
using System.Collections.Generic;

public static class BridgeMessage
{
    /// <summary>
    /// chatId and attachments may be left null; they reach PromptPayload as given, with no check
    /// and no empty-list substitution.
    /// </summary>
    public static BridgeEnvelope<PromptPayload> Prompt(string id,string text,string chatId=null,IReadOnlyList<AttachmentPayload> attachments=null) => new(BridgeProtocol.Version,BridgeMessageTypes.Prompt,new(id,text,chatId,attachments));
    public static BridgeEnvelope<PickFilePayload> PickFile(string id=null,string kind=null) => new(BridgeProtocol.Version,BridgeMessageTypes.PickFile,new(id,kind));
    /// <summary>
    /// Only cancelled is required and it comes first, so a cancelled pick can be reported as
    /// FilePicked(true) with every other field null.
    /// </summary>
    public static BridgeEnvelope<FilePickedPayload> FilePicked(bool cancelled,string id=null,string name=null,string path=null,string kind=null) => new(BridgeProtocol.Version,BridgeMessageTypes.FilePicked,new(cancelled,id,name,path,kind));
    public static BridgeEnvelope<CancelPayload> Cancel(string id=null) => new(BridgeProtocol.Version,BridgeMessageTypes.Cancel,new(id));
    public static BridgeEnvelope<UiToolPayload> UiTool(string requestId,string action,long elementId,string chatId) => new(BridgeProtocol.Version,BridgeMessageTypes.UiTool,new(requestId,action,elementId,chatId));
    /// <summary>
    /// data is an untyped object, so its content depends on what the caller passes; errorCode stays
    /// null when omitted.
    /// </summary>
    public static BridgeEnvelope<UiToolResultPayload> UiToolResult(string requestId,bool ok,object data=null,string errorCode=null) => new(BridgeProtocol.Version,BridgeMessageTypes.UiToolResult,new(requestId,ok,data,errorCode));
    public static BridgeEnvelope<TokenPayload> Token(string id,string delta) => new(BridgeProtocol.Version,BridgeMessageTypes.Token,new TokenPayload(id,delta));
    public static BridgeEnvelope<ToolCallPayload> ToolCall(string id,string callId,string name,object args=null) => new(BridgeProtocol.Version,BridgeMessageTypes.ToolCall,new(id,callId,name,args));
    /// <summary>
    /// isError is nullable, so leaving it out passes null rather than false into ToolResultPayload.
    /// </summary>
    public static BridgeEnvelope<ToolResultPayload> ToolResult(string id,string callId,object result,bool? isError=null) => new(BridgeProtocol.Version,BridgeMessageTypes.ToolResult,new(id,callId,result,isError));
    /// <summary>
    /// Status and Error take the id last and as an option, while Token and Usage require it first.
    /// </summary>
    public static BridgeEnvelope<StatusPayload> Status(string state,string id=null) => new(BridgeProtocol.Version,BridgeMessageTypes.Status,new StatusPayload(state,id));
    public static BridgeEnvelope<ErrorPayload> Error(string message,string id=null) => new(BridgeProtocol.Version,BridgeMessageTypes.Error,new ErrorPayload(message,id));
    public static BridgeEnvelope<UsagePayload> Usage(string id,int promptTokens,int completionTokens) => new(BridgeProtocol.Version,BridgeMessageTypes.Usage,new UsagePayload(id,promptTokens,completionTokens));
    public static BridgeEnvelope<ChatsPayload> Chats(IReadOnlyList<ChatSummaryPayload> chats) => new(BridgeProtocol.Version,BridgeMessageTypes.Chats,new(chats));
    public static BridgeEnvelope<ChatHistoryPayload> ChatHistory(string chatId,IReadOnlyList<StoredMessagePayload> messages) => new(BridgeProtocol.Version,BridgeMessageTypes.ChatHistory,new(chatId,messages));
    public static BridgeEnvelope<ChatCreatedPayload> ChatCreated(string chatId,string title) => new(BridgeProtocol.Version,BridgeMessageTypes.ChatCreated,new(chatId,title));
    public static BridgeEnvelope<ChatDeletedPayload> ChatDeleted(string chatId) => new(BridgeProtocol.Version,BridgeMessageTypes.ChatDeleted,new(chatId));
    public static BridgeEnvelope<SettingsPayload> Settings(string systemAccessKey,string exportDirectory,string defaultExportDirectory,bool enableDynamicCode) => new(BridgeProtocol.Version,BridgeMessageTypes.Settings,new SettingsPayload(systemAccessKey,exportDirectory,defaultExportDirectory,enableDynamicCode));
    public static BridgeEnvelope<SettingsSavedPayload> SettingsSaved(bool ok,string error=null) => new(BridgeProtocol.Version,BridgeMessageTypes.SettingsSaved,new(ok,error));
}
