using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Lists.RsListImports;
using Lorralor.Assemble.Model.Communication.EnOcean.Eep;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Queues;
using Lorralor.Assemble.Model.Devices;
using Lorralor.Assemble.Model.Communication.EnOcean.common;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    /// <summary>
    /// USB300-Driver-Processor
    /// </summary>
    public class ESP3Processor : ProcessorBase, Lorralor.Assemble.Model.Communication.EnOcean.common.IProcessor
    {
        /// <summary>
        /// Debug output switch.
        /// </summary>
        bool trace = false;

        /// <summary>
        /// The sync byte of an ESP3 packet.
        /// </summary>
        public const int SYNC_ESP3 = 85;

        /// <summary>
        /// Set as soon as the smack setup of the gateway is done.
        /// </summary>
        bool bSmackInitialized;

        /// <summary>
        /// The postmaster ids of the smack mailboxes.
        /// </summary>
        private EnoceanId[] _postmasterIds = new EnoceanId[28];

        /// <summary>
        /// Initializes a new instance of the <see cref="ESP3Processor"/> class.
        /// </summary>
        /// <param name="connector">The connector.</param>
        /// <param name="receivePortList">The receive port list.</param>
        /// <param name="controllerID">The controller identifier.</param>
        public ESP3Processor(IProtocolConnector connector, IDictionary<EnoceanIdOrg, EnoceanPortMfc> receivePortList, EnoceanId controllerID)
                : base(connector, new ESP3RawPacket())
        {
            this.ControllerID = controllerID;
            // One entry per mailbox, kept parallel to _postmasterIds, both 28 long. A value of 0
            // marks a free mailbox, so a sender whose id converts to 0 can never be tracked.
            _activeSmackFilters = new uint[28];
            this._receivePortList = receivePortList;
            
        }

        /// <summary>
        /// Gets or sets a value indicating whether trace.
        /// </summary>
        /// <value>
        ///   <c>true</c> if trace; otherwise, <c>false</c>.
        /// </value>
        public bool Trace { get => trace; set => trace = value; }

        /// <summary>
        /// Resets the receive port lists
        /// </summary>
        public void ResetPortList()
        {
            // The gateway mailboxes are cleared first, while the local filter table still holds
            // the ids to delete. Clearing the port list does not touch _activeSmackFilters;
            // SmackClearOne resets each slot itself.
            SmackClearAll();
            this._receivePortList.Clear();
        }

        /// <summary>
        /// Finds the index of the free smack.
        /// </summary>
        /// <returns></returns>
        private int FindFreeSmack()
        {
            // Returns the first slot whose filter is 0, so freed slots are reused from the lowest
            // index up.
            for (var i = 0; i < _activeSmackFilters.Length; i++)
            { if (_activeSmackFilters[i] == 0) { return i; } }
            // 255 is the "no free mailbox" value; callers compare against it rather than against
            // the array length.
            return 255;
        }

        /// <summary>
        /// The global gateway is always listed. 
        /// Our own gateway may already be in the list, as another one or it is a device of yhe Lorralor DLL
        /// During startup we need to "claim" that list.
        /// </summary>
        /// <param name="learnList">The learn list.</param>
        public void InitializeGateway(List<EnoceanPortMfc> learnList)
        {
            // A second call only logs the mailbox ports and sends nothing to the stick. The flag
            // is set only after the whole setup has run without an exception.
            if (bSmackInitialized)
            {
                if (Trace)
                {
                    LogMfc.Debug("Smack setup alread done - Only showing Smack-List - " + learnList.Count.ToString() + " ports in total");
                }
                ShowSmackPorts(learnList);
                return;
            }
            //we need to pause listening
            var wasListening = this.IsListening;
            // While the listener runs it may consume the response that
            // TransmitSmackMessageToGateway waits for. Listening is stopped for the duration of
            // the exchange.
            if (wasListening) //the try statement might finish in the middle of processing a incomplete packet aftwerwards
            {
                if (Trace) { LogMfc.Debug("Pausing listening..."); }
                StopListen();
            }
            try
            {
                // The postmaster count is derived from the learn list and narrowed to a byte by
                // the cast below, so counts above 255 wrap.
                var listPortsForGateway = CountSmackPorts(learnList);
                LogMfc.Debug("Claiming Postmaster Role for " + listPortsForGateway + " Ports...");
                // A missing or failed response is not treated as an error here. Reading the
                // learned clients still runs afterwards.
                var answer = TransmitSmackMessageToGateway(ESP3SmackPacket.WR_POSTMASTER((byte)listPortsForGateway));
                if ((answer != null) && (answer.ReturnCode == ResponsePacket.ReturnCodes.Ok))
                { LogMfc.Debug("Smack - Setting Postmaster done!"); }

                GetExistingSmackList(); //8.4.6
                ShowSmackPorts(learnList);

                // This is reached only if no exception was thrown above. After a failure the flag
                // stays false, and the next call repeats the whole setup.
                bSmackInitialized = true;

            }
            catch (Exception ex)
            {
                LogMfc.Debug("Smack Reset Error:" + ex.Message);
            }
            finally
            {
                // Runs on both the success and the exception path, so listening is restored
                // exactly when it was active before.
                if (wasListening)
                {
                    StartListen();
                }
            }
            
                            
        }

        /// <summary>
        /// Transmits the smack message to gateway.
        /// </summary>
        /// <param name="smackPacket">The smack packet.</param>
        /// <returns>the Answerpacket from the USB300</returns>
        private ResponsePacket TransmitSmackMessageToGateway(ESP3SmackPacket smackPacket)
        {
            if (Trace) { LogMfc.Debug("Smackmessage to gateway:" + smackPacket.ToString()); }
            // Bytes left in the input buffer could otherwise be parsed as the answer to this
            // request.
            _connector.DiscardBuffer(); //Normalerweise nicht notwendig - aber sicherheitshalber nachID 989 wurden im Buffer noch alte Antworten gefunden ? ? ? ? ? ? 
            _connector.WriteBytes(smackPacket.ToBytes());
            //basic packet is of any type - normally a response - but there is no point in waiting for an Radio packet
            var basicpacket = ReadSinglePacket();
            // Radio or event packets that arrive before the answer are logged and dropped, not
            // processed. The loop ends at the first ResponsePacket or when a read returns null.
            while (basicpacket != null )
            {
                if ((basicpacket is ResponsePacket)) { break; }
                LogMfc.Debug("Received unexpected packet before answer:" + basicpacket.ToString());
                basicpacket = ReadSinglePacket();
            }


            // Null from ReadSinglePacket means no sync, header or payload arrived within cTimeout.
            // Callers must treat a null result as "no answer".
            if (basicpacket == null)
            {
                LogMfc.Debug("Error - no response within timeout");
                return null;
            }
            var response = (ResponsePacket)basicpacket;
            if (Trace) { LogMfc.Debug("Smackmessage response:" + response.ToString()); }
            return response;
        }

        /// <summary>
        /// Gets the existing smack list.
        /// </summary>
        private void GetExistingSmackList()
        {
            var answer = TransmitSmackMessageToGateway(ESP3SmackPacket.RD_LEARNEDLIENTS());
            if (answer != null && answer.ReturnCode == ResponsePacket.ReturnCodes.Ok)
            {
                // Any failure or null parse leaves the filter table as it was. Slots already set
                // are not cleared.
                var answers = ESP3SmackPacket.PARSE_LEARNDCLIENTS_RESPONSE(answer.ResponseData);
                if (answers != null)                
                {
                    foreach(var client in answers)
                    {
                        // Entries whose mailbox index lies outside the 28 slots are logged only
                        // and never tracked. SmackClearAll therefore cannot delete them.
                        if (client.MailboxIndex < _activeSmackFilters.Length)
                        { 
                            // The id is stored as a uint so that 0 can serve as the free marker.
                            _activeSmackFilters[client.MailboxIndex] = client.ClientId.ToUint(); //array with slots 0 - 27 !
                            _postmasterIds[client.MailboxIndex] = client.PostmasterId;
                            if (Trace) { LogMfc.Debug("Found Smacklistentry " + client.ClientId?.ToString() + " in Mailbox " + client.MailboxIndex.ToString() + ", postmaster:" + client.PostmasterId?.ToString() + " OK."); }
                        }
                        else
                        {
                            LogMfc.Debug("Found Smacklistentry " + client.ClientId?.ToString() + " in Mailbox " + client.MailboxIndex.ToString() + ", postmaster:" + client.PostmasterId?.ToString());
                        }
                        
                        
                    }
                    
                    
                }
            }
        }
        /// <summary>
        /// Initializes the teach in.
        /// </summary>
        /// <param name="port2teachin">The port2teachin.</param>
        /// <param name="callback">The callback.</param>
        /// <returns></returns>
        public bool InitializeTeachIn(EnoceanPortMfc port2teachin, RssEventHandler callback)
        {
            var wasListening = this.IsListening;
            if (wasListening) { StopListen(); }
            try
            {
                var result = TransmitSmackMessageToGateway(ESP3SmackPacket.WR_LEARNMODE(true, ESP3SmackPacket.SmackLearnMode.Simple, 60000));
                if ((result != null) && (result.ReturnCode == ResponsePacket.ReturnCodes.Ok)) { if (Trace) { LogMfc.Debug("Smack Teachin Reset"); } return true; }
                return false;
            }
            finally
            {
                if (wasListening) { StartListen(); }
            }
        }


        /// <summary>
        /// Clears all smack filters.
        /// </summary>
        /// <returns></returns>
        public bool SmackClearAll()
        {
            // Each tracked id is cleared individually. Slots that are already 0 are skipped.
            for (int i = 0; i < _activeSmackFilters.Length; i++)
            {
                if (_activeSmackFilters[i] != 0) { this.SmackClearOne(EnoceanId.FromUint(_activeSmackFilters[i])); }
            }
            // Returns false whether or not the individual deletions succeeded.
            return false;
        }
        /// <summary>
        /// Smacks the clear one.
        /// </summary>
        /// <param name="senderid">The senderid.</param>
        /// <returns></returns>
        public bool SmackClearOne(EnoceanId senderid)
        {
            var result = true;
            var wasListening = this.IsListening;
            if (wasListening) { StopListen(); }
            try
            {
            // 255 means the sender is not in the local filter table. The mailbox deletion is then
            // skipped, but the reset below is still sent.
            var slot = GetChannel4SenderId(senderid);
            if (slot != 255)
            {
                //first try: complete mailbox
                var answer = TransmitSmackMessageToGateway(ESP3SmackPacket.DEL_MAILBOX(senderid, _postmasterIds[slot]));                
                if ((answer != null) && (answer.ReturnCode == ResponsePacket.ReturnCodes.Ok))
                {
                    // The slot is freed only after the gateway confirms. On failure the local
                    // entry stays, so a later clear retries it.
                    _activeSmackFilters[slot] = 0;
                    _postmasterIds[slot] = null; LogMfc.Debug("Smack del Mailbox " + senderid + " OK."); 
                }
                else
                {
                    //see and read Smack manual. Smack client in last mailbox in our gateway cannot be deleted
                    answer = TransmitSmackMessageToGateway(ESP3SmackPacket.DEL_MAILBOX(senderid, ControllerID));
                    if ((answer != null) && (answer.ReturnCode == ResponsePacket.ReturnCodes.Ok))
                    {
                        _activeSmackFilters[slot] = 0;
                        _postmasterIds[slot] = null; LogMfc.Debug("Smack del Mailbox " + senderid + " OK."); 
                    }
                                                                                                   
                    else { result = false; LogMfc.Debug("Smack del Mailbox " + senderid + " ERROR:" + answer?.ReturnCode.ToString()); }
                }
            }

            //second try - reset client (trigger id back to standard)
            var answer2 = TransmitSmackMessageToGateway(ESP3SmackPacket.WR_RESET(senderid));
                if ((answer2 != null) && (answer2.ReturnCode == ResponsePacket.ReturnCodes.Ok)) { LogMfc.Debug("Smack Reset " + senderid + " OK."); }
                else { result = false; LogMfc.Debug("Smack Reset " + senderid + " ERROR:" + answer2?.ReturnCode.ToString()); }

            return result;
            }
            finally
            {
                if (wasListening) { StartListen(); }
            }
        }

        
        /// <summary>
        /// Tries to lock on a enolight sync byte. Thread blocking and ideally called within a background thread.
        /// Should ensure that valid packet start contents is read.
        /// The sync rule for ESP3: Allways SYNC is 0x55, every packet has 6 bytes header including this single sync byte
        /// </summary>
        /// <param name="timeout">The timeout in ms</param>
        /// <returns>true if sync was found, false if timeout occured</returns>
        public override bool Wait4Sync(int timeout)
        {
            // ESP3 packets start with the single byte 0x55 (85).
            return _connector.Wait4Sync(new byte[] { SYNC_ESP3 }, timeout);
        }

        /// <summary>
        /// Processes the received data packet. 
        /// </summary>
        /// <param name="receivedPacket">The received packet.</param>
        public override void ProcessPackage(Lorralor.Assemble.Model.Communication.EnOcean.common.IBasicPacket receivedPacket)
        {
            // A null packet, for example after a read timeout, is ignored silently.
            if (receivedPacket == null) { return;  }
            try
            {
                if (receivedPacket is RadioPacket)
                {
                    var radiopacket = (RadioPacket)receivedPacket;
                    //--------------------------------------------------------------------------
                    #region collect visual 2 offline data.
                    //for offline visualization purpose:
                    //all received sender ids are queued regardless if the device is in the port list.
                    if (_connector.ConnectInfo != null && _connector.ConnectInfo.Schema.SendVisual2Offline == true)
                    {
                        // Enqueued before any port-list check, so senders that are not configured
                        // are queued too. The timestamp is local time in ticks.
                        _connector.ConnectInfo.Schema.Packs.OfflineVisualizationPack.Enqueue(
                            new DataItem(ConfigProperties.VisualizationSenderId,
                                         _connector.ConnectInfo.Schema.Serializer.SerializeString(radiopacket.SenderId.ToString()),
                                         _connector.ConnectInfo.Schema.ControlSystemGuid,
                                         _connector.ConnectInfo.ID),
                            DateTime.Now.Ticks, false);
                    }
                    #endregion
                    //--------------------------------------------------------------------------


                    //First tackle unlearned devices- best see where they come from
                    if ((radiopacket is IParseData4) && (!((IParseData4)radiopacket).IsData))
                    {
                        var teachin = new TeachIn((IParseData4)radiopacket);
                        LogMfc.Debug("Processing Teach-In:" + teachin.ToString());
                        bool learned = false;
                        AnswerPacket teachinAnswer;
                        EEPParser sollport;
                        if (SenderInPortlist(radiopacket.SenderId, (byte)radiopacket.RadioType, out sollport))
                        {
                            if (sollport.FunctionType == teachin.FunctionType)
                            {
                                teachinAnswer = teachin.CreateAnswer(TeachIn.EepResults.Supported, TeachIn.LearnResults.Stored);
                                // The handler is initialized whenever the function type matches,
                                // even if the device type differs.
                                sollport.Initialize();
                                if (sollport.DeviceType == teachin.DeviceType)
                                { LogMfc.Debug("Teach-In Answer: Learned Device."); }
                                else
                                {
                                    LogMfc.Debug("Teach-In Answer: Device allready learned but with different setting");
                                }
                                learned = true;
                            }
                            else
                            {
                                teachinAnswer = teachin.CreateAnswer(TeachIn.EepResults.NotSupported, TeachIn.LearnResults.Ignored);
                                LogMfc.Debug("Teach-In Answer: Function in list not matching=> Resend Learn");
                            }
                        }
                        else
                        {
                            teachinAnswer = teachin.CreateAnswer(TeachIn.EepResults.NotSupported, TeachIn.LearnResults.Ignored);
                            LogMfc.Debug("Teach-In Answer: Device not in List => Resend Learn");
                        }
                        // The teach-in result is reported before the radio answer is sent.
                        SendTeachInResult(learned);
                        SendAnswer(teachinAnswer, radiopacket.SenderId);
                    }
                    else if (radiopacket.RadioType == EnoceanRadioTypes.RadioUTI_D4)
                    {
                        var sresult = false;
                        var utefunction = (UniversalTeachIn)radiopacket;
                        //Bidirectional - We need to be the counterpart as not all components are bidirectional
                        //see 5.11.4.3      
                        if ((utefunction.ResponseExpected) && (utefunction.Response == UniversalTeachIn.Responses.None))
                        {
                            if ((utefunction.Request == UniversalTeachIn.Requests.TeachOut) || (utefunction.Request == UniversalTeachIn.Requests.TeachIn) || (utefunction.Request == UniversalTeachIn.Requests.TeachInOut))
                            {

                                EEPParser sollport;
                                //see IF
                                if (SenderInPortlist(radiopacket.SenderId, utefunction.DevRadioType, out sollport))
                                {                                
                                    if (sollport.FunctionType == utefunction.DevFunctionType) 
                                    {
                                        //OK
                                        utefunction.Response = UniversalTeachIn.Responses.TeachedIn;
                                        sollport.Initialize();
                                        if (sollport.DeviceType == utefunction.DevDeviceType)
                                        { LogMfc.Debug("Teach-In UTE: Learned Device."); }
                                        else 
                                        { 
                                            LogMfc.Debug("Teach-In UTE: Learned Function.");
                                        }
                                        
                                        sresult = true;
                                    }
                                    else
                                    {
                                        utefunction.Response = UniversalTeachIn.Responses.Error;
                                        LogMfc.Debug("Teach-In UTE: Function in list not matching");
                                    }
                                }
                                else
                                {
                                    LogMfc.Debug("Teach-In UTE: Sending port not in list");
                                    SendTeachInResult(sresult);
                                    // An unlisted sender gets no UTE reply at all, unlike the 4BS
                                    // teach-in path above, which answers with Ignored.
                                    return;//Important: Don't send response occured during a learn period of 4 BS
                                }
                            }
                            else //including deletion
                            {
                                LogMfc.Debug("Teach-In UTE: Received unknown or unsupported request-code: " + utefunction.ToString());                                
                                SendTeachInResult(sresult);
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                        // Order matters: the destination must be taken from SenderId before
                        // SenderId is overwritten with the controller id.
                        utefunction.DestinationId = utefunction.SenderId; //send answer to correct destination
                        utefunction.SenderId = this.ControllerID;
                        // The received UTE packet is reused as the reply, with Response already
                        // set above.
                        _connector.WriteBytes(utefunction.ToBytes()); // UTE-Answer is an Broadcast Packet-LastSlot
                        SendTeachInResult(sresult);
                        return;
                    }

                    //veryfiy that senderId is in our filter Lists
                    EEPParser sollsport;
                    //see if
                    if (SenderInPortlist(radiopacket.SenderId, (byte)radiopacket.RadioType, out sollsport))

                    {
                        //process data
                        var answer = sollsport.ParsePacket(radiopacket);
                        //if needed send a pending answer
                        if (answer != null) { SendAnswer(answer, radiopacket.SenderId); }
                    }
                    else { LogMfc.Debug("Sender not in list" + radiopacket.SenderId?.ToString()); }
                }
                else if (receivedPacket is ResponsePacket)
                {
                    var rpacket = (ResponsePacket)receivedPacket;
                    // Outside of TransmitSmackMessageToGateway, responses are only logged, and
                    // only when they are not Ok.
                    if (rpacket.ReturnCode != ResponsePacket.ReturnCodes.Ok)
                    {
                        LogMfc.Debug("Error: Unexpected Response Occured:" + rpacket.ReturnCode.ToString() + "--" + rpacket.ToString());
                    }
                }
                else if (receivedPacket is EventPacket)
                {
                    /* To access values and data
                        ”RM55_0080_Event”, the event code is 0x11 (SA_CONFIRM_LEARN), the SA learning client
                        address is 018d5619, the device is powered (responds to a PING command), 
                        the device has 12 bytes of EEP data (EEP+manufacturer+params+security info), the EEP is A5-12-03,
                        and the manufacturer id is 0002 (ELDAT)
                     * */

                    var eventpacket = (EventPacket)receivedPacket;
                    switch (eventpacket.EventCode)
                    {
                        case EventPacket.EventCodes.SA_CONFIRM_LEARN: //GW starts with client search
                            // Fields are read up to index 15: the postmaster id at bytes 7–10 and
                            // the device id at bytes 11–14. A shorter payload is rejected before
                            // any indexing.
                            if (eventpacket.EventData.Length < 16)
                            {
                                LogMfc.Debug("Expected EventData must be min 16 bytes, is:" + eventpacket.EventData.Length); return;
                            }
                            var partialResponse = eventpacket.EventData[0];
                            var possibleError = eventpacket.EventData[1];
                            var notUsedAnymore = eventpacket.EventData[2];

                            var deviceType = eventpacket.EventData[3];
                            var Function = eventpacket.EventData[4];
                            var manufacturerCode = eventpacket.EventData[5];
                            var reserved = eventpacket.EventData[6];

                            //parsing starts at bit 56 for 4 Bytes
                            var postmasterId = EnoceanId.FromByteArray(eventpacket.EventData, 7);
                            var deviceid = EnoceanId.FromByteArray(eventpacket.EventData, 11);
                            var reserved2 = eventpacket.EventData[15];

                            LogMfc.Debug("SmackClient registered for: DevId:" + deviceid?.ToString() + " DevTpye:" + deviceType.ToString("X2") + " FunctionType:" + Function.ToString("X2") + "  ManufacturerId: " + manufacturerCode.ToString("X2") + " POSTMASTER: " + postmasterId?.ToString());

                            //see IF
                            EEPParser sollport;
                            // The device type byte is used as the radio type for the port-list
                            // lookup. Unlisted clients get no response packet at all.
                            if (SenderInPortlist(deviceid, deviceType, out sollport))
                            {
                                // The response data is 3 bytes. Bytes 0–1 are a little-endian
                                // short and byte 2 is the failure reason.
                                var response = new ResponsePacket(returnCode: ResponsePacket.ReturnCodes.Ok,
                                             responseLength: 3);

                                if ((sollport.FunctionType) == Function)
                                {
                                    //OK
                                    var freeslot = FindFreeSmack();
                                    // With all 28 mailboxes in use, the response is still sent
                                    // with CompleteMailBox as the reason, and no slot is written.
                                    if (freeslot == 255)
                                    {
                                        //Error: no free mailbox anymore
                                        response.ResponseData[2] = (byte)EnoOptions.SmackLearnFailureReasons.CompleteMailBox;


                                    }
                                    else
                                    {
                                        // Bytes 0–1 are set to 400 only on success; the failure
                                        // paths leave them at their initial value.
                                        Common.Bits.SetShortLsbFirst(response.ResponseData,  0, 400);
                                        response.ResponseData[2] = (byte)EnoOptions.SmackLearnFailureReasons.NoError;
                                        sollport.Initialize();
                                        // The slot is recorded locally before the gateway receives
                                        // the response, so SmackClearOne can address it later.
                                        _activeSmackFilters[freeslot] = deviceid.ToUint();
                                        _postmasterIds[freeslot] = postmasterId;
                                        // This compares the handler's device type with the
                                        // manufacturer byte, not with deviceType; the outcome only
                                        // changes the log message.
                                        if (sollport.DeviceType == manufacturerCode)
                                        { LogMfc.Debug("Smack Reset OK: Device known by Gateway (Double Learn)."); }
                                        else
                                        { LogMfc.Debug("Smack Reset OK: New Device learned."); }
                                    }
                                }
                                else
                                {
                                    response.ResponseData[2] = (byte)EnoOptions.SmackLearnFailureReasons.SmackClientNotCompatible;
                                    LogMfc.Debug("Smack Reset NOK: Functions do not match");
                                }


                                // Sent only for listed clients, whether the outcome is success or
                                // failure.
                                _connector.WriteBytes(response.ToBytes());

                            }

                            break;
                        case EventPacket.EventCodes.SA_RECLAIM_NOT_SUCCESSFUL:
                        case EventPacket.EventCodes.SA_LEARN_ACK:
                        case EventPacket.EventCodes.CO_READY:
                        case EventPacket.EventCodes.CO_EVENT_SECUREDEVICES:
                        case EventPacket.EventCodes.CO_TRANSMIT_FAILED:
                        case EventPacket.EventCodes.Other:
                            LogMfc.Debug("EventPacket recieved:" + eventpacket.EventCode.ToString() + "- currently supressed");
                            //No answer to CO_READY
                            break;
                    }

                }
                else
                {
                    LogMfc.Debug("Warning: Packet occured on drivers serial port that was not a radio, event nor response packet => we do not know what happend:" + receivedPacket.Packettype.ToString());
                }
            }
            catch (Exception ex)
            {
                // All exceptions are caught and logged, so a malformed packet does not propagate
                // out of ProcessPackage.
                LogMfc.DebugExc("ESP3Processor Exception:", ex); //Only for debugging
            }
            
        }


        /// <summary>
        /// Reads a single packet of unkown length. Thread blocking, but ideally called within a background thread.
        /// </summary>
        /// <returns></returns>
        public override IBasicPacket ReadSinglePacket()
        {
            try
            {
                // Short-circuit order: the header is read only after sync, and the payload only
                // after a valid header. Each step reads from the connector at the current
                // position.
                if (Wait4Sync(cTimeout) &&
                    (_rawPacket.ReadHeader(_connector)) &&
                    _rawPacket.ReadPayload(_connector))
                {
                    return PacketFactory.CreateFrom(_rawPacket);
                }
            }
            catch (System.TimeoutException)
            {
            }

            // Returned on sync timeout, on header or payload failure, or on a TimeoutException.
            // Other exceptions propagate to the caller.
            return null;
        }
        /// <summary>
        /// Sends the answer.
        /// </summary>
        /// <param name="answer">The answer.</param>
        /// <param name="destinationId">The destination identifier.</param>
        public void SendAnswer(AnswerPacket answer, EnoceanId destinationId)
        {
            try
            {
                // Answers always carry the controller id as sender. Failures are logged and not
                // reported to the caller.
                var sendpacket = new RadioPacket(this.ControllerID, destinationId, answer);
                _connector.WriteBytes(sendpacket.ToBytes());
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("Error sending answer packet to :" + destinationId.ToString(), ex);
            }
        }


    }//class
}//namespace
