// Stand-in for the obfuscator's string tables (ce, flashmap, StringTable, StringDecoder, obf, element,
// EncodedStrings, Other, svc_SI_KNZ_WIFI, DaliStrings, __, LorralorString, Strings, Builder with Internationalization). Nothing is decoded: every id gets the same kind of placeholder, built from the id alone.
// ce (also CommBase's TEA key and IV) and element (formats) answer with the id's bytes in base 64; LorralorString, used as formats,
// answers likewise from its entry's name; the others answer null.
using System;

namespace Lorralor.Assemble
{
    internal static class ce
    {
        public static string zs(int id) => Convert.ToBase64String(BitConverter.GetBytes(id));
    }
}

namespace Lorralor.Assemble.Model.Compatibility
{
    internal static class flashmap
    {
        public static string Get(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Connect
{
    internal static class StringTable
    {
        public static string Get(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Communication
{
    internal static class obf
    {
        public static string zs(int id) => null;
    }

    internal static class Other
    {
        internal static class zs
        {
            public static string DaN(int id) => null;

            public static string Daq(int id) => null;
        }
    }
}

namespace Lorralor.Assemble.Model.Communication.MBus
{
    internal static class svc_SI_KNZ_WIFI
    {
        public static string zs(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.Communication.Dali
{
    internal sealed class HiddenString
    {
        public string zs() => null;
    }

    internal static class DaliStrings
    {
        public static readonly HiddenString AFailureInFunction = new HiddenString();
        public static readonly HiddenString CantConnectToModulRelatedTo = new HiddenString();
        public static readonly HiddenString Com = new HiddenString();
        public static readonly HiddenString DALICommandError = new HiddenString();
        public static readonly HiddenString DaliInformationMissingExt = new HiddenString();
        public static readonly HiddenString DoBlinking = new HiddenString();
        public static readonly HiddenString DoDimming = new HiddenString();
        public static readonly HiddenString Exception_ = new HiddenString();
        public static readonly HiddenString Failure_in_Function_CanConnectToExt = new HiddenString();
        public static readonly HiddenString Failure_in_Function_InitializeExt = new HiddenString();
        public static readonly HiddenString Failure_in_Function_ReconnectExt = new HiddenString();
        public static readonly HiddenString GetPortValue = new HiddenString();
        public static readonly HiddenString InterfaceMissing = new HiddenString();
        public static readonly HiddenString InternalCommunicationError = new HiddenString();
        public static readonly HiddenString SetPortValue = new HiddenString();
        public static readonly HiddenString StopBlinking = new HiddenString();
        public static readonly HiddenString StopDimming = new HiddenString();
        public static readonly HiddenString and_Port = new HiddenString();
    }

    // C# forbids a member named like its class, so __.__ comes from a base.
    internal class HiddenStringTable
    {
        public static readonly string __ = null;
        public static readonly string BS = null;
    }

    internal class __ : HiddenStringTable
    {
    }
}

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
    // Its callers use the entries as formats, so each answers with its name's bytes in base 64 (no braces).
    internal static class LorralorString
    {
        private static string Id(string name) => System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name));

        public static string OblerioDaliConnector_CheckForReconnect_Forcing_the_reconnect_because_of_long_sync_times___ => Id(nameof(OblerioDaliConnector_CheckForReconnect_Forcing_the_reconnect_because_of_long_sync_times___));
        public static string OblerioDaliConnector_Dbg_Write_bytes___ => Id(nameof(OblerioDaliConnector_Dbg_Write_bytes___));
        public static string OblerioDaliConnector_MailBoxErrorOccured_connection_tunnel_disconnected___reconnect_ => Id(nameof(OblerioDaliConnector_MailBoxErrorOccured_connection_tunnel_disconnected___reconnect_));
        public static string OblerioDaliConnector_MailBoxSynchronizeOccured___0____________ => Id(nameof(OblerioDaliConnector_MailBoxSynchronizeOccured___0____________));
        public static string OblerioDaliConnector_MailboxEventOccured_Error => Id(nameof(OblerioDaliConnector_MailboxEventOccured_Error));
        public static string OblerioDaliConnector_MailboxEventOccured_Error_message => Id(nameof(OblerioDaliConnector_MailboxEventOccured_Error_message));
        public static string OblerioDaliConnector_MailboxEventOccured_Message_received => Id(nameof(OblerioDaliConnector_MailboxEventOccured_Message_received));
        public static string OblerioDaliConnector_MailboxEventOccured_Message_sent => Id(nameof(OblerioDaliConnector_MailboxEventOccured_Message_sent));
        public static string OblerioDaliConnector_MailboxEventOccured_State0 => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State0));
        public static string OblerioDaliConnector_MailboxEventOccured_State0_message => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State0_message));
        public static string OblerioDaliConnector_MailboxEventOccured_State1 => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State1));
        public static string OblerioDaliConnector_MailboxEventOccured_State2 => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State2));
        public static string OblerioDaliConnector_MailboxEventOccured_State3 => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State3));
        public static string OblerioDaliConnector_MailboxEventOccured_State4 => Id(nameof(OblerioDaliConnector_MailboxEventOccured_State4));
        public static string OblerioDaliConnector_MailboxEventOccured_Unknown_event => Id(nameof(OblerioDaliConnector_MailboxEventOccured_Unknown_event));
        public static string OblerioDaliConnector_OblerioDaliConnector_Dali => Id(nameof(OblerioDaliConnector_OblerioDaliConnector_Dali));
        public static string OblerioDaliConnector_OnMailboxEvent_Address___0____converted__1____not_found => Id(nameof(OblerioDaliConnector_OnMailboxEvent_Address___0____converted__1____not_found));
        public static string OblerioDaliConnector_OnMailboxEvent_Response_handled => Id(nameof(OblerioDaliConnector_OnMailboxEvent_Response_handled));
        public static string OblerioDaliConnector_OnMailboxEvent__0__seqid__1___for_address___2___found__3___ConfigType_4_ => Id(nameof(OblerioDaliConnector_OnMailboxEvent__0__seqid__1___for_address___2___found__3___ConfigType_4_));
        public static string OblerioDaliConnector_OnMessageOccur_Space => Id(nameof(OblerioDaliConnector_OnMessageOccur_Space));
        public static string OblerioDaliConnector_OnMessageOccur__0_____1______2_ => Id(nameof(OblerioDaliConnector_OnMessageOccur__0_____1______2_));
        public static string OblerioDaliConnector_OnMessageOccur__3_2_X_ => Id(nameof(OblerioDaliConnector_OnMessageOccur__3_2_X_));
        public static string OblerioDaliConnector_StartMailBox_timeout_on_open_MBX____retry_ => Id(nameof(OblerioDaliConnector_StartMailBox_timeout_on_open_MBX____retry_));
    }
}

namespace Lorralor.Assemble.Model.Communication.KNX
{
    internal static class element
    {
        public static string zs(int id) => Convert.ToBase64String(BitConverter.GetBytes(id));
    }
}

namespace Lorralor.Assemble.Model.Communication.OpcXml
{
    internal static class EncodedStrings
    {
        public static string Decode(int id) => null;
    }
}

namespace Lorralor.Assemble.Visualization.UI.Android
{
    internal static class StringDecoder
    {
        public static string ec(int id) => null;
    }
}

namespace Lorralor.Assemble.Model.PHOENIX
{
    internal static class Strings
    {
        public static readonly string dma = null;
        public static readonly string dmb = null;
        public static readonly string dmc = null;
        public static readonly string dmd = null;
        public static readonly string dmf = null;
        public static readonly string dmg = null;
        public static readonly string dmh = null;
        public static readonly string dmk = null;
        public static readonly string dml = null;
        public static readonly string dmo = null;
        public static readonly string dms = null;
    }
}

namespace Lorralor.Assemble.Model.Communication.Properties
{
    internal enum Internationalization
    {
        Language_en, Weatherstate_rain, Weatherstate_snow, Api_invoke
    }

    internal static class Builder
    {
        public static string __(Internationalization id) => null;
    }
}
