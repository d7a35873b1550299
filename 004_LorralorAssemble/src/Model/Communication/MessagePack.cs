/*
 * Keeps a bounded, lock-guarded queue of message items built from result infos, exceptions,
 * message ids or ready items, and serializes it for delivery to a data client. Each enqueue path
 * ends in the single-item EnqueueInternal, which logs, stamps and appends at the tail; overflow
 * trimming drops the oldest items and counts them in MessageItemsDropped. Subscribers of
 * MessageItemsEnqued are notified after the lock is left. Sending follows a begin, commit or
 * rollback sequence: the pack is serialized, handed to the client, and committed only when the
 * client answers with DataReceivedOk, which also resets the drop counter.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// Collects MessageItems. 
    /// </summary>
    [Serializable]
    public class MessagePack : BasePack, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Callback that SendToDataClient runs on this pack after the client confirms receipt and
        /// before SerializeCommit, so it sees the pack in its still uncommitted state.
        /// </summary>
        public delegate void BeforeCommitFunctionDelegate(MessagePack pack);

        /// <summary>
        /// Number of items removed by KeepQueueSize because the queue was over MessageItemsLimit;
        /// it is serialized with the pack and set back to 0 by SerializeCommit, so a receiver sees
        /// the losses since the last confirmed send.
        /// </summary>
        public uint MessageItemsDropped = 0;                                //监视是否被丢弃的数量
        /// <summary>
        /// Bit mask filter: a result info is queued only when every bit of its ResultType is set
        /// here, and the message-id overload needs all MESSAGES bits; TRACE is not in the default
        /// mask, so trace infos are only logged. Only the low 8 bits survive serialization because
        /// the mask is written as a byte.
        /// </summary>
        public ResultTypes MessageItemTypes = ResultTypes.NONE | ResultTypes.INFO
            | ResultTypes.WARNING | ResultTypes.ERROR | ResultTypes.ALARM | ResultTypes.PORTMESSAGE;   //包的类型
        /// <summary>
        /// Upper bound on the queued count enforced by KeepQueueSize; items beyond it are dropped
        /// oldest first.
        /// </summary>
        public uint MessageItemsLimit = 100;                                    //要限制监视的数量

        /// <summary>
        /// When false, exception items are tagged with the pack's first FBGuids entry instead of
        /// the guid passed by the caller, as long as the pack has one.
        /// </summary>
        public bool AllowMultiGuid = false;
        /// <summary>
        /// When true, every queued item is written to the debug log; when false, only TRACE items
        /// are.
        /// </summary>
        public bool Trace = true;

        #region construction/destruction
        /// <summary>
        /// The item storage starts at the base class free size limit and is typed as MessageItem so
        /// the casts in Peek, Dequeue and the serializer hold.
        /// </summary>
        public MessagePack()
        {
            ItemArray = new MessageItem[_iFreeSizeLimit];
        }
        /// <summary>
        /// Same as the default constructor, but passes the function block guid and control system
        /// id on to the base pack.
        /// </summary>
        public MessagePack(string pFbGuid,string controlSystemId)
            : base(pFbGuid, controlSystemId)
        {
            ItemArray = new MessageItem[_iFreeSizeLimit];
        }
        #endregion

        #region events
        /// <summary>
        /// Raised after items were added; handlers run outside the queue lock, so they may call
        /// back into the pack.
        /// </summary>
        public event RssEventHandler MessageItemsEnqued;
        /// <summary>
        /// Any exception from a handler is logged and swallowed so an enqueue never fails because
        /// of a subscriber; with several handlers, the ones after a throwing handler are not
        /// reached for that call.
        /// </summary>
        protected void OnMessageItemsEnqued()
        {
            if (MessageItemsEnqued != null)
            {
                try
                {
                    MessageItemsEnqued(this);
                }
                catch (Exception e)
                {
                    LogMfc.Debug("MessagePack.OnMessageItemsEnqued: " + e.Message);
                }
            }
        }
        #endregion
        /// <summary>
        /// Lets the base class allocate storage of the MessageItem type whenever it builds a new
        /// array.
        /// </summary>
        protected override BaseItem[] CreateItemArray(int iSize)
        {
            return new MessageItem[iSize];
        }

        #region object access
        /// <summary>
        /// Returns the oldest item without removing it, cast from the base peek; unlike Dequeue it
        /// takes no lock.
        /// </summary>
        public MessageItem Peek()
        {
            return (MessageItem)base.Peek();
        }
        /// <summary>
        /// Returns the item the base class finds for index i, cast to MessageItem; it takes no lock
        /// either.
        /// </summary>
        public MessageItem Peek(int i)
        {
            return (MessageItem)base.Peek(i);
        }
        /// <summary>
        /// Reads and deletes oldest item.
        /// Enqueue puts new items to tail.
        /// </summary>
        /// <returns>Oldest Item or Null if no item exists</returns>
        public MessageItem Dequeue()
        {
            // The lock is on the pack itself, the same monitor all enqueue, serialize and commit
            // paths use, so a dequeue cannot interleave with an append.
            lock (this)
            {
                return (MessageItem)DequeueIntern(true);
            }
        }

        /// <summary>
        /// Enqueues a message item if message items are enabled,
        /// otherwise returns null.
        /// </summary>
        public virtual MessageItem Enqueue(SystemMessageId messageId, string fbGuid, ushort fbAddress, string[] messageText)
        {
            // Stays unassigned on the filtered-out path, which returns null before reaching the
            // final return.
            MessageItem newItem;
            // Requires every MESSAGES bit to be enabled in the filter, not just some of them.
            if (ResultTypes.MESSAGES == (MessageItemTypes & ResultTypes.MESSAGES))
            {
                try
                {
                    lock (this)
                    {
                        // byte.MaxValue and ushort.MaxValue fill the connector and connection ids;
                        // GetMessageEnd treats these maximum values as not set and leaves them out
                        // of the text.
                        newItem = new MessageItem(ResultTypes.MESSAGES, fbGuid, fbAddress, byte.MaxValue, ushort.MaxValue, messageId, messageText, null);

                        EnqueueInternal(newItem);
                    }
                }
                finally
                {
                    // In a finally block, so subscribers are notified even if creating or
                    // appending the item threw.
                    OnMessageItemsEnqued();
                }
            }
            else
            {
                return null;
            }
            return newItem;
        }

        /// <summary>
        /// Enqueues ResultInfo. To much calls of this function will result in loss of old data! So polling faster the buffer length!
        /// </summary>
        /// <param name="ri">result info </param>
        /// <param name="fbAddress">Address of function block</param>
        /// <returns>created MessagItem or null</returns>
        public virtual  MessageItem[] Enqueue(ResultInfo ri, ushort fbAddress, byte bConId, string fbGuid, ushort connectionID)
        {
            // Set only when at least one item was really added, so the event is skipped for OK,
            // null or filtered-out infos.
            bool electronicsModification = false;
            try
            {
                lock (this)
                {
                    try
                    {
                        MessageItem[] messageItems = null;
                        // The count before the append is the reference point for which new items
                        // to return; e.g. 5 before and 8 after yields an array of 3.
                        int iOldCount = _iCount;
                        // May add zero, one or many items, because it walks the whole SubInfo
                        // chain and each exception's inner exceptions.
                        EnqueueInternal(ri, fbAddress, bConId, fbGuid, connectionID);
                        messageItems = CreateNewMessageArray(iOldCount);
                        electronicsModification = (messageItems != null) && (messageItems.Length > 0);
                        return messageItems;
                    }
                    catch (Exception e)
                    {
                        // Any failure while appending is logged and turned into a null result, and
                        // the event is then not raised.
                        LogMfc.Debug("MessagePack.Enqueue " + e.Message);
                        return null;
                    }
                }
            }
            finally
            {
                if (electronicsModification)
                {
                    // Runs after the lock has been released, because the finally block sits
                    // outside the lock statement.
                    OnMessageItemsEnqued();
                }
            }
        }

        /// <summary>
        /// Adds a ready-made item and always raises the event afterwards, outside the lock.
        /// </summary>
        public void Enqueue(MessageItem value)
        {
            lock (this)
            {
                // Trimming happens before the append, so after this call the queue can hold
                // MessageItemsLimit + 1 items until the next trim.
                if (_iCount > 0)
                {
                    KeepQueueSize(1);
                }
                EnqueueInternal(value);
            }
            OnMessageItemsEnqued();
        }
        //丢弃数据
        private void KeepQueueSize(int c)
        {
            // Drops oldest items one by one until the count is no longer above MessageItemsLimit;
            // e.g. with limit 100 and count 103, three items go and MessageItemsDropped grows by
            // 3. The argument c is not read.
            while (_iCount > MessageItemsLimit)
            {
                DequeueIntern(false);
                MessageItemsDropped++;
            }
        }

        /// <summary>
        /// Copies the items added since iOldCount to a new array and trims the queue to its limit. Returns null if no item was added.
        /// </summary>
        /// <param name="iOldCount"></param>
        /// <returns></returns>
        protected MessageItem[] CreateNewMessageArray(int iOldCount)
        {
            MessageItem[] messageItems = null;
            try
            {
                // A zero or negative difference means nothing was added, and the method returns
                // null.
                if ((_iCount - iOldCount) > 0)
                {
                    messageItems = new MessageItem[_iCount - iOldCount];

                    // Relies on the new items occupying the slots just before _iTail; e.g. _iTail
                    // 12 and 3 new items copies slots 9, 10 and 11 in order.
                    int j = _iTail - messageItems.Length;
                    for (int i = 0; i < messageItems.Length; i++)
                    {
                        messageItems[i] = (MessageItem)ItemArray[j];
                        j++;
                    }
                    // Trimming runs after the copy, so the returned array still holds all new
                    // items even if some of them are dropped from the queue right away.
                    KeepQueueSize(0);
                }
            }
            catch (Exception e)
            {
                // A failed copy or trim is only logged; whatever was assigned by then, possibly
                // null, is returned.
                LogMfc.Debug("MessagePack.ManageOverflow " + e.Message);
            }
            return messageItems;
        }

        /// <summary>
        /// Removes all Objects from the queue and enable reuse of the queue.
        /// </summary>
        public new void Clear()
        {
            // After the base reset, the storage is replaced by a fresh MessageItem array of the
            // initial size rather than reusing the old one.
            base.Clear();
            ItemArray = new MessageItem[_iFreeSizeLimit];
        }

        #endregion

        #region internals    

        ///判断错误等类型
        protected virtual void EnqueueInternal(ResultInfo ri, ushort fbAddress, byte bConId, string fbGuid, ushort connectionID)
        {
            // A null info, or the shared OK instance, adds nothing and also ends the walk down the
            // SubInfo chain.
            if (ri ==null) return;

            if (ri == ResultInfo.OK) return;

            // Passes only when all bits of the info's type are enabled in MessageItemTypes.
            if (ri.ResultType == (MessageItemTypes & ri.ResultType))
            {
                // Without an exception the info's message id and full Info text array go into one
                // item.
                if (ri.Exception == null)
                {
                    EnqueueInternal(new MessageItem(ri.ResultType, fbGuid, fbAddress, bConId, connectionID,
                        ri.MessageID, ri.Info, null));
                }
                else
                {
                    // With an exception, the first Info string becomes a prefix to the exception
                    // message and any further Info strings are not used.
                    if (ri.Info.Length >= 1)
                    {
                        EnqueueInternal(ri.ResultType, ri.Exception, ri.Info[0], fbGuid, fbAddress, bConId, connectionID);
                    }
                    else
                    {
                        EnqueueInternal(ri.ResultType, ri.Exception, string.Empty, fbGuid, fbAddress, bConId, connectionID);
                    }
                }
            }
            else
            {
                // Infos that were filtered out are not queued; a TRACE info is still formatted and
                // logged, other types are silently skipped.
                switch (ri.ResultType)
                {
                    case ResultTypes.TRACE:

                        var mi = new MessageItem(ri.ResultType, fbGuid, fbAddress, bConId, connectionID, ri.MessageID,
                            ri.Info, null);

                        LogMfc.Debug(GetDefaultMessage(mi));
                        break;
                    default:
                        break;
                }
            }

            // The sub info is handled the same way whether or not this info passed the filter, so
            // a filtered parent does not hide queued children.
            EnqueueInternal(ri.SubInfo, fbAddress, bConId, fbGuid, connectionID);
        }

        protected virtual void EnqueueInternal(ResultTypes type, Exception exc, string info, string fbGuid, ushort fbAddress, byte bConId, ushort connectionID)
        {
            // The guid swap happens before the inner-exception recursion, so every item of one
            // exception chain carries the same guid.
            if (!AllowMultiGuid)
            {
                if (FBGuids.Length > 0)
                {
                    fbGuid = FBGuids[0];
                }
            }
            // No prefix gives text made of the exception message alone; otherwise info, a space
            // and the message are joined. The message id is derived from the type, and the stack
            // trace goes into the item.
            if (info.IsNullOrEmpty())
            {
                EnqueueInternal(
                    new MessageItem(type, fbGuid, fbAddress, bConId, connectionID, ResultInfo.GetMessageIDForResultType(type),
                    new string[] { exc.Message }, exc.StackTrace));
            }
            else
            {
                EnqueueInternal(
                    new MessageItem(type, fbGuid, fbAddress, bConId, connectionID, ResultInfo.GetMessageIDForResultType(type),
                    new string[] { info + " " + exc.Message }, exc.StackTrace));
            }
            // Each inner exception becomes its own item with no prefix, so a chain of three
            // exceptions yields three items, outermost first.
            if (exc.InnerException != null)
            {
                EnqueueInternal(type, exc.InnerException, null, fbGuid, fbAddress, bConId, connectionID);
            }
        }

        protected virtual void EnqueueInternal(MessageItem value)
        {
            // Logging happens before the item is stamped and stored, so it is written even if the
            // append later fails.
            if (Trace || value.ResultType == ResultTypes.TRACE)
            {
                LogMfc.Debug(GetDefaultMessage(value));
                if (!value.StackTrace.IsNullOrEmpty())
                {
                    LogMfc.Debug("mfc.StackTrace: " + value.StackTrace);
                }
            }
            // The current DateTime ticks are handed to the base class together with the item.
            SetInternalItemValues(value, DateTime.Now.Ticks);
            // Writes straight into the tail slot; SortLastEntry and Resize from the base class
            // follow only after the count and tail have grown.
            ItemArray[_iTail] = value;
            _iCount++; _iTail++;
            SortLastEntry();
            Resize();
        }

        #endregion

        #region string helpers
        /// <summary>
        /// Maps a result type to a short log prefix; any type not listed, including combined flag
        /// values, yields an empty prefix.
        /// </summary>
        private string GetCatOutputType(ResultTypes type)
        {
            switch (type)
            {
                case ResultTypes.INFO:
                    return "I: ";
                case ResultTypes.WARNING:
                    return "WARN: ";
                case ResultTypes.ERROR:
                    return "ERR: ";
                case ResultTypes.ALARM:
                    return "ALM: ";
                case ResultTypes.TRACE:
                    return "TRACE: ";
                case ResultTypes.PORTMESSAGE:
                    return "PORT: ";
                default:
                    break;
            }
            return string.Empty;
        }
        /// <summary>
        /// Builds the log line as type prefix, id-specific text with MessageText filled in, then
        /// the location suffix from GetMessageEnd.
        /// </summary>
        protected string GetDefaultMessage(MessageItem mi)
        {
            string output = GetCatOutputType(mi.ResultType);

            switch (mi.MessageID)
            {
                case SystemMessageId.None:
                    // No fixed wording for this id; the message text is followed by a trailing
                    // space.
                    output += StringMfc.Format("{0} ", mi.MessageText);
                    break;

                case SystemMessageId.Trace:
                    output += StringMfc.Format("{0} ", mi.MessageText);
                    break;

                case SystemMessageId.ComPortMissing:
                    // The ids from here on wrap the message text in a fixed German sentence, or
                    // use a fixed sentence without it.
                    output += StringMfc.Format("Port {0} nicht verfægbar. Ist die Verbindung den richtig?(Kabel!)", mi.MessageText);
                    break;
                case SystemMessageId.ComPortSlow:
                    output += StringMfc.Format("Port {0} antwortet verzšgert. Bitte Kabel überprüfen. ", mi.MessageText);
                    break;
                case SystemMessageId.CantConnect:
                    output += StringMfc.Format("Verbindung fehlgeschlagen. Error: {0} ", mi.MessageText);
                    break;
                case SystemMessageId.RTCOutOfOrder:
                    output += "Funkuhr defekt oder falsch eingestellt.";
                    break;
                case SystemMessageId.DataRepairedByCRC:
                    output += "Prüfsumme überleistet und Daten repariert.";
                    break;
                case SystemMessageId.ComPortConnected:
                    output += StringMfc.Format("{0} Verbindung hergestellt.", mi.MessageText);
                    break;
                case SystemMessageId.ComPortDisconnected:
                    output += StringMfc.Format("{0} Verbindung unterbrochen.", mi.MessageText);
                    break;
                case SystemMessageId.ComPortCommandError:
                    output += StringMfc.Format("{0} Daten waren inkorrekt.", mi.MessageText);
                    break;
                case SystemMessageId.ComPortTimeout:
                    output += StringMfc.Format("{0} Verbindung ist nicht aktiv!", mi.MessageText);
                    break;
                case SystemMessageId.InitializePortError:
                    output += StringMfc.Format("Port {0} kann nicht initialisiert werden.", mi.MessageText);
                    break;
                case SystemMessageId.AddressOutOfRange:
                    output += "FB Adresse außerhalb des erlaubten Bereiches.";
                    break;
                case SystemMessageId.InvalidPortType:
                    output += StringMfc.Format("Port '{0}' ist ungültig. Bitte die Portliste überprüfen.", mi.MessageText);
                    break;
                case SystemMessageId.ValueOutOfRange:
                    output += StringMfc.Format("Fehlwert bei Port: {0} .", mi.MessageText);
                    break;
                case SystemMessageId.InputNotConnected:
                    output += StringMfc.Format("Eingangssignal fehlt: {0} .", mi.MessageText);
                    break;
                case SystemMessageId.OutputNotConnected:
                    output += StringMfc.Format("Ausgang fehlt: {0} .", mi.MessageText);
                    break;
                case SystemMessageId.ComPortCommandRetries:
                    output += StringMfc.Format("Kommunikation wiederholt sich: Bitte überprüfen Sie die Verkabelung von '{0}' ", mi.MessageText);
                    break;
                case SystemMessageId.SensorNotConnected:
                    output += StringMfc.Format("Sensor fehlt: {0} .", mi.MessageText);
                    break;
                case SystemMessageId.SendDataOfType:
                    output += StringMfc.Format("Sendet '{0}' ", mi.MessageText);
                    break;
                case SystemMessageId.SaveDataOfType:
                    output += StringMfc.Format("Daten von '{0}' gesichert ", mi.MessageText);
                    break;
                case SystemMessageId.LoadDataOfType:
                    output += StringMfc.Format("Lade '{0}' Daten", mi.MessageText);
                    break;
                case SystemMessageId.InitializePort:
                    output += StringMfc.Format("Initialisiert {0}", mi.MessageText);
                    break;
                // The ids from here to the default case pass the message text through with no
                // added wording.
                case SystemMessageId.RecursiveOperation:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.ComPortByteSkipped:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.CurrentPortValue:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.UnInitializePort:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.ResetOutput:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.DividedZero:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.Started:
                    output += StringMfc.Format("Gestartet: {0}", mi.MessageText);
                    break;
                case SystemMessageId.Changed:
                    output += StringMfc.Format("Geændert: {0}", mi.MessageText);
                    break;
                case SystemMessageId.Stopped:
                    output += StringMfc.Format("Gestoppt: {0}", mi.MessageText);
                    break;
                case SystemMessageId.Connected:
                    output += StringMfc.Format("Verbunden: {0}", mi.MessageText);
                    break;
                case SystemMessageId.Disconnected:
                    output += StringMfc.Format("Keine Verbindung: {0}", mi.MessageText);
                    break;
                case SystemMessageId.ControlSystemNotConnected:
                    output += StringMfc.Format("{0}, in Regelsystem (Datenaustauch geht in Arbeitsbild weiter) nicht verbunden.", mi.MessageText);
                    break;
                case SystemMessageId.ControlSystemConnected:
                    output += StringMfc.Format("{0}, in Regelsystem verbunden.", mi.MessageText);
                    break;
                case SystemMessageId.LoadDataOfTypeFailed:
                    output += StringMfc.Format("{0} Problem beim Laden der Datei", mi.MessageText);
                    break;
                case SystemMessageId.SendDataOfTypeFailed:
                    output += StringMfc.Format("{0} Problem Daten senden", mi.MessageText);
                    break;
                case SystemMessageId.SaveDataOfTypeFailed:
                    output += StringMfc.Format("{0} Fehler beim Sichern!", mi.MessageText);
                    break;
                case SystemMessageId.LoadConfigPackError:
                    output += StringMfc.Format("{0} Fehler beim Laden der Config Datei ", mi.MessageText);
                    break;
                case SystemMessageId.CommandQueueCommandError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.LogicProcessorStartWorkerError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.SchemaStartError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.SchemaStopError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PollingError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortGetValueFailed:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortSetValueFailed:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortComputeValueFailed:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.LoadError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.OutOfMemory:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.UnkownError:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.ObjectInactive:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.SchemaStopping:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.SchemaRestarting:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.InvalidVersionReceived:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.NoVersionReceived:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.ClientCantConnect:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.ReceiveDataFailed:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.SchemaStarted:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortMessageOnValue:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortMessageOffValue:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                case SystemMessageId.PortMessageRaisedValue:
                    output += StringMfc.Format("{0}", mi.MessageText);
                    break;
                default:
                    // An unknown id replaces the whole output, the type prefix included, with an
                    // error text that shows the numeric id.
                    output = "Error: messageId: " + ((int)mi.MessageID).ToString() + " ";
                    break;
            }

            output += GetMessageEnd(mi);
            return output;
        }

        /// <summary>
        /// Appends location details only as deep as they are set: an address equal to
        /// ushort.MaxValue stops after the guid, a connector equal to byte.MaxValue stops after the
        /// address. E.g. guid "g", address 5 and connector 255 give ", FBGUID : g, 5)". Without a
        /// guid nothing is appended.
        /// </summary>
        protected static string GetMessageEnd(MessageItem mi)
        {
            string output = string.Empty;
            if (!mi.FBGuid.IsNullOrEmpty())
            {
                output = ", FBGUID : " + mi.FBGuid;

                if (mi.FBAddress != ushort.MaxValue)
                {
                    output += ", " + mi.FBAddress.ToString();

                    if (mi.ConnectorID != byte.MaxValue)
                    {
                        output += ", " + mi.ConnectorID.ToString();
                        if (mi.ConnectionID != ushort.MaxValue)
                        {
                            output += ", " + mi.ConnectionID.ToString();
                        }
                    }
                }
                output += ")";
            }
            return output;
        }
        #endregion

        #region send

        /// <summary>
        /// Returns false without serializing when the client cannot take message data at the
        /// moment.
        /// </summary>
        public bool SendToDataClient(SerializeMfc serializer, IProcessDataClient ipdc, string remoteAddress, BeforeCommitFunctionDelegate bcf)
        {
            if (!ipdc.IsAvailable(MessageType.MessageData))
            {
                return false;
            }
            byte[] array;
            // The pack is serialized under its lock into memory and copied to a byte array, so the
            // client gets a finished snapshot.
            using (MemoryTributary memoryTributary = new MemoryTributary())
            {
                SerializeBegin(serializer, memoryTributary);
                array = memoryTributary.ToArray();
            }
            ipdc.ProcessType(MessageType.MessageData, array, remoteAddress);
            // Only a DataReceivedOk answer commits; any other answer rolls back, leaving the
            // pending serialization to the base class.
            if (ipdc.ResponseType == MessageType.DataReceivedOk)
            {
                if (bcf != null)
                {
                    // The callback runs before the commit, while MessageItemsDropped still holds
                    // the value that was just sent.
                    bcf(this);
                }
                SerializeCommit();
                return true;
            }
            SerializeRollback();
            return false;
        }
        #endregion

        #region serialize
        /// <summary>
        /// Serializes the whole pack under the lock into a new byte array; the overload below
        /// writes into a caller's stream instead.
        /// </summary>
        public byte[] SerializeBegin(SerializeMfc serializer)
        {
            lock (this)
            {
                byte[] doc;
                using (MemoryTributary memoryTributary = new MemoryTributary())
                {
                    Serialize(serializer, memoryTributary);
                    doc = memoryTributary.ToArray();
                }
                return doc;
            }
        }

        public void SerializeBegin(SerializeMfc serializer, Stream stream)
        {
            lock (this)
            {
                Serialize(serializer, stream);
            }
        }

        /// <summary>
        /// Commits under the same lock as serialization; resetting MessageItemsDropped here means
        /// later drops are reported with the next send.
        /// </summary>
        public void SerializeCommit()
        {
            lock (this)
            {
                base.SerializeCommit();
                MessageItemsDropped = 0;
            }
        }

        /// <summary>
        /// Version byte read by the last DeSerialize call; it stays 0 on a pack that has not been
        /// deserialized.
        /// </summary>
        public byte Version
        {
            get
            {
                return _loadedVersion;
            }
        }

        /// <summary>
        /// Format version written first by Serialize; DeSerialize accepts 1 and 2.
        /// </summary>
        private byte _versionNumber = 2;
        private byte _loadedVersion;

        /// <summary>
        /// Layout: the version byte, the pack properties, then each item from _iPeek up to _iTail.
        /// DeSerialize reads it back in the same order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)      //收集(监视器)数据
        {
            stream.Write(serializer.SerializeByte(_versionNumber));        //2
            SerializePackProperties(serializer, stream);
            for (int i = _iPeek; i < _iTail; i++)
            {
                ((MessageItem)ItemArray[i]).Serialize(serializer, stream);
                // ThreadManager.Wait4Single is called after each item is written.
                ThreadManager.Wait4Single();
            }
        }
        /// <summary>
        /// Writes the base properties, then the limit, the drop counter and the type filter as a
        /// byte; DeserializePackProperties must read these fields in exactly this order.
        /// </summary>
        protected void SerializePackProperties(SerializeMfc serializer, Stream stream)
        {
            base.Serialize(serializer, stream);
            stream.Write(serializer.SerializeCount(MessageItemsLimit));
            stream.Write(serializer.SerializeCount(MessageItemsDropped));
            stream.Write(serializer.SerializeByte((byte)MessageItemTypes));
        }
        #endregion

        #region deserialization
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at the end of the stream, which the cast turns into 255, so an
            // empty stream ends in the NotSupportedException below.
            byte loadedVersion = (byte)stream.ReadByte();
            // Stored before the version check, so Version also reports an unsupported version that
            // was rejected.
            _loadedVersion = loadedVersion;
            switch (loadedVersion)
            {
                case 1:
                // Versions 1 and 2 are read with the same layout.
                case 2:
                    {
                        DeserializePackProperties(serializer, stream);

                        // The array is sized from the restored count plus one, and items are
                        // rebuilt at the restored _iPeek to _iTail positions.
                        ItemArray = new MessageItem[_iCount + 1];
                        for (int i = _iPeek; i < _iTail; i++)
                        {
                            ItemArray[i] = new MessageItem();
                            serializer.DeSerialize(stream, ItemArray[i]);
                            // Hands each loaded item back to the base class, in the opposite
                            // direction to SetInternalItemValues on enqueue.
                            GetInternalItemValues(ItemArray[i]);
                            ThreadManager.Wait4Single();
                        }
                        return;
                    }
            }
            // Any version other than 1 or 2 is rejected after the properties are left unread.
            throw new NotSupportedException("INVALID FILE VERSION - " + loadedVersion.ToString());
        }
        /// <summary>
        /// Mirror of SerializePackProperties: the base properties, the limit, the drop counter,
        /// then the type filter from a single byte.
        /// </summary>
        protected void DeserializePackProperties(SerializeMfc serializer, Stream stream)
        {
            base.DeSerialize(serializer, stream);
            MessageItemsLimit = serializer.DeSerializeCount(stream);
            MessageItemsDropped = serializer.DeSerializeCount(stream);
            MessageItemTypes = (ResultTypes)((byte)stream.ReadByte());
        }
        #endregion
        /// <summary>
        /// This function suppresses events to prevent any remaining events
        /// trying to access lost references during application shutdown.
        /// </summary>
        public void Dispose()
        {
            // Removing all subscribers makes OnMessageItemsEnqued skip its call; the queue
            // contents are left as they are.
            MessageItemsEnqued = null;
        }
    }
}
