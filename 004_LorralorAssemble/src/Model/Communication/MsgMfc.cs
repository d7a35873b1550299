using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Puts messages into the message packs of the sender's function block (port, connector or
    /// function block) or else of the schema: offline while SendMessage2Offline (port senders also
    /// while SendPortMessage2Offline), online while SendMessage2Online, repeated ones into the
    /// online multi pack. Without a schema the message only goes to the debug log.
    /// </summary>
    public static class MsgMfc
    {
        public static MessageItem SendMessage(object sender, SystemMessageId messageId, params string[] messageText)
        {
            return SendMessage(sender, messageId, messageText, false);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId messageId, bool sendAsMulti)
        {
            return SendMessage(sender, messageId, (string[])null, sendAsMulti);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId messageId, string[] messageText, bool sendAsMulti)
        {
            return Send(sender, new ResultInfo(messageId, messageText, sendAsMulti), false, false);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId messageId, Exception ex, bool sendAsMulti = false)
        {
            return Send(sender, new ResultInfo(ex, messageId, new string[0], sendAsMulti), false, false);
        }

        public static void SendTraceMessage(object sender, string text)
        {
            SendTraceMessage(sender, text, false);
        }

        public static void SendTraceMessage(object sender, string text, bool sendAsMulti)
        {
            Send(sender, new ResultInfo(SystemMessageId.Trace, new string[] { text }, sendAsMulti), false, false);
        }

        public static void SendExceptionMessage(object sender, string info, Exception ex)
        {
            Send(sender, new ResultInfo(ex, info), false, false);
        }

        public static void SendExceptionMessage(object sender, ResultTypes resultType, Exception ex)
        {
            Send(sender, new ResultInfo(ex, new string[0], resultType), false, false);
        }

        /// <summary>
        /// Exception in ConnectorValueChanged of the connector's port.
        /// </summary>
        public static void SendCVCException(PortConnector connector, Exception ex)
        {
            SendCVCException(connector, "ConnectorValueChanged", ex);
        }

        public static void SendCVCException(PortConnector connector, string info, Exception ex)
        {
            Send(connector, new ResultInfo(ex, info), false, false);
        }

        /// <summary>
        /// Exception in ComputeResult of the port.
        /// </summary>
        public static void SendCRException(PortBaseMfc port, Exception ex)
        {
            Send(port, new ResultInfo(ex, "ComputeResult"), false, false);
        }

        public static void SendErrorMessage(SchemaMfc schema, string source, string message, bool sendAsMulti)
        {
            Send(schema, new ResultInfo(null, new string[] { source, message }, ResultTypes.ERROR, sendAsMulti), false, false);
        }

        public static void SendResult(object sender, ResultInfo result)
        {
            Send(sender, result, false, false);
        }

        public static void SendResult(object sender, ResultInfo result, bool trace)
        {
            Send(sender, result, trace, false);
        }

        public static void SendResult(object sender, ResultInfo result, bool trace, bool sendAsMulti)
        {
            Send(sender, result, trace, sendAsMulti);
        }

        private static MessageItem Send(object sender, ResultInfo result, bool trace, bool sendAsMulti)
        {
            if (result == null || result == ResultInfo.OK)
                return null;

            PortConnector connector = sender as PortConnector;
            PortBaseMfc port = connector != null ? connector.Port : sender as PortBaseMfc;
            FunctionBlockMfc fb = port != null ? port.FunctionBlock : sender as FunctionBlockMfc;
            SchemaMfc schema = fb != null ? fb.Schema : (sender as SchemaMfc ?? GlobalsMfc.Schema);
            ushort fbAddress = port != null ? port.FBAddress : ushort.MaxValue;
            byte conId = connector != null ? connector.ConID : byte.MaxValue;

            if (trace || schema == null || schema.Packs == null)
                LogMfc.Debug(result.ResultType + " " + result.MessageID + " " + (result.Info == null ? string.Empty : string.Join(" ", result.Info))
                    + (result.Exception == null ? string.Empty : " " + result.Exception));
            if (schema == null || schema.Packs == null)
                return null;

            SchemaPacks packs = fb != null && fb.Packs != null ? fb.Packs : schema.Packs;
            string fbGuid = fb != null ? fb.Guid : (schema.FunctionBlock != null ? schema.FunctionBlock.Guid : schema.ControlSystemGuid);

            MessageItem[] items = null;
            if (schema.SendMessage2Offline || (port != null && schema.SendPortMessage2Offline))
                items = packs.OfflineMessagePack.Enqueue(result, fbAddress, conId, fbGuid, ushort.MaxValue);
            if (schema.SendMessage2Online)
            {
                MessagePack online = result.SendAsMulti || sendAsMulti ? packs.OnlineMultiMessagePack : packs.OnlineMessagePack;
                MessageItem[] onlineItems = online.Enqueue(result, fbAddress, conId, fbGuid, ushort.MaxValue);
                if (items == null)
                    items = onlineItems;
            }
            return items != null && items.Length > 0 ? items[0] : null;
        }
    }
}
