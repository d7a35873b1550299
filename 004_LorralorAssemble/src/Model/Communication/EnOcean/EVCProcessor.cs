using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
    /// <summary>
    /// Treiber für EVC Gateways (EnOcean über RS485): Funktelegramme, Smart-Ack Postfächer und Teach-In je Gateway-Adresse.
    /// </summary>
    public class EVCProcessor : ProcessorBase, IProcessor
    {
        private const byte SMACK_CLEAR_ALL = 0;
        private const byte SMACK_CLEAR_ONE = 1;
        private const byte TEACHIN_ON = 1;

        public EVCProcessor(SerialPortProtocolConnector protocolConnector, IDictionary<EnoceanIdOrg, EnoceanPortMfc> elements)
            : base(protocolConnector, new EVCRawPacket())
        {
            _activeSmackFilters = new uint[28];
            _receivePortList = elements;
            ControllerID = EnoceanId.Empty;
        }

        public bool Trace { get; set; }

        public void ResetPortList()
        {
            _receivePortList.Clear();
            ClearActiveSmackFilters();
        }

        #region Receive
        /// <summary>
        /// EVC Telegramme haben kein Sync-Byte; der Kopf wird direkt gelesen.
        /// </summary>
        public override bool Wait4Sync(int timeout)
        {
            return _connector.IsOpen();
        }

        public override IBasicPacket ReadSinglePacket()
        {
            try
            {
                if (Wait4Sync(cTimeout) && _rawPacket.ReadHeader(_connector) && _rawPacket.ReadPayload(_connector))
                {
                    return PacketFactory.CreateFrom(_rawPacket);
                }
            }
            catch (TimeoutException)
            {
            }
            return null;
        }

        public override void ProcessPackage(IBasicPacket receivedPacket)
        {
            try
            {
                EVCSmackPacket smack = receivedPacket as EVCSmackPacket;
                if (smack != null)
                {
                    // gelernter Smart-Ack Client: Filterkanal merken
                    if (smack.FilterChannel < _activeSmackFilters.Length)
                        _activeSmackFilters[smack.FilterChannel] = smack.SenderId.ToUint();
                    LogMfc.Debug("EVC Smack " + smack.SenderId + " channel " + smack.FilterChannel);
                    return;
                }
                EVCPacket packet = receivedPacket as EVCPacket;
                if (packet == null)
                {
                    if (Trace) LogMfc.Debug("EVC packet ignored: " + receivedPacket);
                    return;
                }
                EEPParser parser;
                if ((packet is IParseData4 && !((IParseData4)packet).IsData) || (packet is IParseData1 && !((IParseData1)packet).IsData))
                {
                    // Lerntelegramm: nur bekannte Sender mit passender Funktion gelten als eingelernt
                    bool learned = SenderInPortlist(packet.SenderId, (byte)packet.RadioType, out parser);
                    if (learned)
                        parser.Initialize();
                    LogMfc.Debug("EVC Teach-In " + packet.SenderId + (learned ? " learned" : " not in list"));
                    SendTeachInResult(learned);
                    return;
                }
                if (SenderInPortlist(packet.SenderId, (byte)packet.RadioType, out parser))
                {
                    AnswerPacket answer = parser.ParsePacket(packet);
                    if (answer != null)
                        SendAnswer(answer, packet.SenderId, packet.Header.Address, packet.Header.Argument);
                }
                else if (Trace)
                {
                    LogMfc.Debug("EVC sender not in list " + packet.SenderId);
                }
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("EVCProcessor.ProcessPackage", ex);
            }
        }
        #endregion

        #region Gateway
        public void InitializeGateway(byte gatewayAddress, List<EnoceanPortMfc> newEnoceanPorts)
        {
            if (newEnoceanPorts == null)
                return;
            LogMfc.Debug("EVC gateway " + gatewayAddress + ": " + CountSmackPorts(newEnoceanPorts) + " smack ports of " + newEnoceanPorts.Count);
            ShowSmackPorts(newEnoceanPorts);
        }

        public void InitializePort(EnoceanPortMfc enoPort)
        {
            if (Trace)
                LogMfc.Debug("EVC InitializePort " + enoPort.Name + " SenderId " + enoPort.SenderID);
        }

        public bool InitializeTeachIn(byte gatewayaddress, EnoceanPortMfc port, RssEventHandler callback)
        {
            Port2Teachin = port;
            TeachinCallback = callback;
            return Transmit(new EVCCommand(EVCPacketTypes.EVC_TEACHIN, gatewayaddress, TEACHIN_ON, new byte[0]));
        }

        public bool SmackClearAll(byte gatewayaddress)
        {
            bool ok = Transmit(new EVCCommand(EVCPacketTypes.EVC_SMACK, gatewayaddress, SMACK_CLEAR_ALL, new byte[0]));
            if (ok)
                ClearActiveSmackFilters();
            return ok;
        }

        public bool SmackClearOne(byte gatewayaddress, EnoceanId senderID)
        {
            bool ok = Transmit(new EVCCommand(EVCPacketTypes.EVC_SMACK, gatewayaddress, SMACK_CLEAR_ONE, senderID.ToBytes()));
            byte channel = GetChannel4SenderId(senderID);
            if (ok && channel != _noChannelFound)
                _activeSmackFilters[channel] = 0;
            return ok;
        }

        /// <summary>
        /// Antwort des Parsers an den Sender, über das Gateway und dessen Sendekanal.
        /// </summary>
        public void SendAnswer(AnswerPacket answer, EnoceanId senderID, byte gatewayAddress, byte sendChannelThermokon)
        {
            try
            {
                EVCPacketTypes type;
                switch (answer.RadioType)
                {
                    case EnoceanRadioTypes.RadioRPS_F6: type = EVCPacketTypes.EVC_RPS; break;
                    case EnoceanRadioTypes.Radio1BS_D5: type = EVCPacketTypes.EVC_1BS; break;
                    case EnoceanRadioTypes.RadioVLD_D2: type = EVCPacketTypes.EVC_VLD; break;
                    default: type = EVCPacketTypes.EVC_4BS; break;
                }
                _connector.WriteBytes(new EVCPacket(type, gatewayAddress, senderID, answer, sendChannelThermokon).ToBytes());
            }
            catch (Exception ex)
            {
                LogMfc.DebugExc("Error sending EVC answer packet to :" + senderID, ex);
            }
        }

        /// <summary>
        /// Sendet einen Befehl und wartet auf die Quittung (der Listener ist dabei angehalten).
        /// </summary>
        private bool Transmit(EVCCommand command)
        {
            if (Trace) LogMfc.Debug("EVC command:" + command);
            _connector.DiscardBuffer();
            _connector.WriteBytes(command.ToBytes());
            IBasicPacket packet = ReadSinglePacket();
            while (packet != null && !(packet is EVCResponsePacket))
            {
                ProcessPackage(packet);
                packet = ReadSinglePacket();
            }
            EVCResponsePacket response = packet as EVCResponsePacket;
            if (Trace) LogMfc.Debug("EVC response:" + (response == null ? "none" : response.ToString()));
            return response != null && response.ReturnCode == EVCResponsePacket.ReturnCodes.OK;
        }

        private class EVCCommand : EVCBasicPacket
        {
            private readonly byte[] _data;

            public EVCCommand(EVCPacketTypes type, byte address, byte argument, byte[] data)
                : base(type, address, data.Length)
            {
                Header.Argument = argument;
                _data = data;
            }

            protected internal override void FillData()
            {
                Payload.Data = _data;
            }

            protected internal override void ParseData()
            {
            }
        }
        #endregion
    }
}
