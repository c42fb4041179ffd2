/*
 * Holds the fixed strings a client uses to talk to its remote service: three alternative base
 * hosts, relative endpoint paths for configuration, event tracking, engagements and error logging,
 * and the JSON property names used in the track, log, admin-console and response payloads. One
 * shared serializer settings object applies a single timestamp format to every payload serialized
 * with it.
 */
using Newtonsoft.Json;

namespace JalvaRo
{
    internal static class APIConstants
    {
        //API Uri
        internal const string Host_Default = "https://esp-desktop.aptrinsic.com";
        internal const string Host_EU = "https://esp-desktop-eu.aptrinsic.com";
        internal const string Host_US2 = "https://esp-desktop-us2.aptrinsic.com";

        /// <summary>
        /// Each path begins with a slash and each host has no trailing slash, so a full address is
        /// the host followed directly by the path.
        /// </summary>
        internal const string API_Uri_Path_Config = "/rte/v1/desktop/config";
        internal const string API_Uri_Path_Track = "/rte/v1/desktop/track";
        internal const string API_Uri_Path_Track_Bulk = "/rte/v1/desktop/track/bulk";
        internal const string API_Uri_Fetch_Engagements = "/rte/v1/desktop/engagements/fetch";
        internal const string API_Uri_Server_Log = "/rte/v1/error/log";
        internal const string API_Uri_Admin_Console = "/rte/v1/activity/error";
        /// <summary>
        /// Neither 'T' nor 'Z' is a format specifier, so both are written literally: a time of
        /// 14:05:09.007 becomes "T14:05:09.007Z". The 'Z' is written whatever the value's kind is,
        /// so values should already be UTC.
        /// </summary>
        internal const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        //track params
        internal const string Product_Key = "apiKey";
        internal const string Visitor_Id = "visitorId";
        internal const string Aptrinsic_Id = "aptrinsicId";
        internal const string Session_Id = "sessionId";
        internal const string Message_Id = "messageId";
        /// <summary>
        /// Event_Type and Type share the key "type" but belong to different objects, so changing
        /// one does not change the other.
        /// </summary>
        internal const string Event_Type = "type";
        internal const string Event_Timestamp = "eventTimestamp";
        internal const string Sent_Timestamp = "sentTimestamp";
        internal const string Sent_At = "sentAt";
        internal const string Messages = "messages";
        internal const string Payload = "payload";
        internal const string Window_Info = "windowInfo";
        internal const string App_Info = "appInfo";
        internal const string OS_Info = "osInfo";
        internal const string Lib_Info = "libInfo";
        internal const string Width = "width";
        internal const string Height = "height";
        internal const string Name = "name";
        internal const string Version = "version";
        internal const string Type = "type";
        internal const string Framework = "framework";
        internal const string Configuration = "configuration";
        internal const string Platform = "platform";
        internal const string Service_Pack  = "servicePack";
        internal const string Processor_Count = "processorCount";
        internal const string Bit64 = "bit64";
        internal const string Custom_Event_Name = "customEventName";
        internal const string Custom_Event_Properties = "customEventProperties";
        internal const string User = "user";
        internal const string Account = "account";
        internal const string Global_Context = "globalContext";

        //log params
        internal const string Log_Error_Message = "message";
        internal const string Log_Error_Url = "url";
        /// <summary>
        /// This is the same key as Product_Key.
        /// </summary>
        internal const string Log_Error_ApiKey = "apiKey";
        internal const string Log_Error_Version = "applicationVersion";

        //admin console params
        internal const string AConsole_Error_Aptrinsic_Id = "aptrinsicId";
        internal const string AConsole_Error_Desktop_Context = "desktopContext";
        internal const string AConsole_Error_Flow_Type = "flowType";
        internal const string AConsole_Error_Type = "errorType";
        internal const string AConsole_Error_Configuration_Data = "configurationErrorData";
        internal const string AConsole_Error_Analytic_Data = "analyticsErrorData";
        internal const string AConsole_Error_Engagement_Data = "engagementErrorData";
        internal const string AConsole_Error_Exception_Details = "exceptionDetails";

        //response params
        internal const string Response_Aptrinsic_Id = "aptrinsicId";

        /// <summary>
        /// One instance is shared by every caller, and JsonSerializerSettings is mutable, so
        /// changing a property here changes serialization everywhere it is used.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateFormatString = DateTimeFormat
        };
    }
}
