/*
 * Decodes incoming VLD packets from a room control panel into port connector values, and answers
 * with a four-byte setpoint packet built from those same connectors. The constructor sets feature
 * flags from the device type and sorts the supplied connectors by type and EnoceanSuffix.
 * ParsePacket reads a command byte, writes temperature, humidity, setpoint and panel-state
 * connectors (partly through ParseRemainingTemperatur), and then calls sendSetpoint. SetValue
 * reuses sendSetpoint when a local input changes. sendSetpoint keeps the last bytes it sent so
 * that unchanged answers can be dropped, and receiveMessageActive stops SetValue from answering
 * while a packet is being parsed; no answer is possible until a first packet has fixed the shift
 * sign and the three number connectors hold values.
 */
namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{


    // Output packet to change the temperatur sensor
    public class RoomOperationUnitParser_D211 : 
        Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP.RadioPacketVLDParser_D2, 
        IEnoceanSetValue
    {
        /// <summary>
        /// Of these, only TEMP_SCALE_30 is used in this class, as the upper end of the raw 15..30
        /// base-setpoint range in both the parse and the send direction.
        /// </summary>
        public const double TEMP_SCALE_30 = 30D;
        public const double TEMP_SCALE_10 = 10D;
        public const double TEMP_SCALE_1 = 1D;

        /// <summary>
        /// The device type only selects which optional fields are decoded; the constructor turns it
        /// into isHumidity, isFan and isOcc, and SRC_TS_01 enables none of them.
        /// </summary>
        public enum DeviceTypes : byte
        {
            SRC_TS_01 = 1,

            SRC_TSH_02 = 2,

            SRC_TSF_03 = 3,

            SRC_TSHF_04 = 4,

            SRC_TSFO_05 = 5,

            SRC_TSHFO_06 = 6,

            SRC_TSO_07 = 7,

            SRC_TSHO_08 = 8,
        }

        private DeviceTypes deviceType;
        private bool isHumidity;
        private bool isFan;
        private bool isOcc;

        private Lorralor.Assemble.Model.Connect.PortConnector connectorPower;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorPlus;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorTemperature;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorHold;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorFanspeeds;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorOccupancy;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorBaseSetpoint;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorBaseSetpointShiftCmd;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorBaseSetpointMagnitude;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorHumidity;

        /// <summary>
        /// Stays null until ParsePacket has read a first command byte; while it is null
        /// alllConnectorsOK fails, so no answer can be built before the first received packet.
        /// </summary>
        private System.Nullable<System.Boolean> isSetpointShiftPositive;

        /// <summary>
        /// Hold the bytes of the last answer actually built, and sendSetpoint compares against them
        /// to drop unchanged non-forced answers. They start at zero, but the outgoing button byte
        /// always has bit 1 set, so the first answer is never taken for a repeat.
        /// </summary>
        private System.Byte setPointCommand;
        private System.Byte setPointMagnitude;
        private System.Byte baseSetPoint;
        private System.Byte hbLight;

        /// <summary>
        /// if true, ignore connectors changing
        /// </summary>
        private bool receiveMessageActive = false;

        public RoomOperationUnitParser_D211(
            DeviceTypes deviceType, 
            Lorralor.Assemble.Model.Connect.PortConnector temperature, 
            Lorralor.Assemble.Model.Connect.PortConnector[] multi)
            : base(FunctionTypes.RoomOperatingPanel_11)
        {
            this.deviceType = deviceType;

            // Cleared first so that any device type without a case, such as SRC_TS_01, decodes
            // only temperature and the setpoint fields.
            this.isFan = false;
            this.isHumidity = false;
            this.isOcc = false;

            switch (this.deviceType)
            {
                case DeviceTypes.SRC_TSH_02:
                    {
                        this.isHumidity = true;
                        break;
                    }
                case DeviceTypes.SRC_TSF_03:
                    {
                        this.isFan = true;
                        break;
                    }
                case DeviceTypes.SRC_TSHF_04:
                    {
                        this.isHumidity = true;
                        this.isFan = true;
                        break;
                    }
                case DeviceTypes.SRC_TSFO_05:
                    {
                        this.isFan = true;
                        this.isOcc = true;
                        break;
                    }
                case DeviceTypes.SRC_TSHFO_06:
                    {
                        this.isFan = true;
                        this.isOcc = true;
                        this.isHumidity = true;
                        break;
                    }
                case DeviceTypes.SRC_TSO_07:
                    {
                        this.isOcc = true;
                        break;
                    }
                case DeviceTypes.SRC_TSHO_08:
                    {
                        this.isHumidity = true;
                        this.isOcc = true;
                        break;
                    }
            }

            this.connectorTemperature = temperature;
            this.setTempConnectors(multi);
        }

        public override byte DeviceType
        {
            get
            {
                return (byte)this.deviceType;
            }
        }

        /// <summary>
        /// Every entry is cast to EnoceanPortConnector, so any other connector type throws.
        /// Unlisted types and suffixes are ignored, and a later connector with the same type and
        /// suffix replaces an earlier one.
        /// </summary>
        private void setTempConnectors(
            Lorralor.Assemble.Model.Connect.PortConnector[] connectors)
        {
            for (int i = 0; i < connectors.Length; i++)
            {
                Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnector connector = 
                    (Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnector)connectors[i];
                Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes enoceanType = 
                    connector.EnoceanType;
                switch (enoceanType)
                {
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Fanspeeds:
                        this.connectorFanspeeds = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Occupancy:
                        this.connectorOccupancy = connector;
                        break;
					case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Humidity:
						// Humidity is taken only as an output; continue moves on to the next
						// connector, with the same effect a break would have here.
						if (!connector.IsOutput) continue;
						this.connectorHumidity = connector;
						break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Switch:
						// For buttons!
						if (!connector.IsInput) continue;
						// Switch connectors are taken only as inputs, and the suffix picks the
						// button: 4 plus, 5 power, 2 hold.
						switch (connector.EnoceanSuffix)
						{
							case 4:
								this.connectorPlus = connector;
								break;
							case 5:
								this.connectorPower = connector;
								break;
							case 2:
								this.connectorHold = connector;
								break;
						}
						break;
					case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Number:
						// Number connectors are assigned by suffix: 10 is the magnitude, 7 the
						// shift command and 11 the base setpoint.
						switch (connector.EnoceanSuffix)
						{
							case 10:
								this.connectorBaseSetpointMagnitude = connector;
								break;
							case 7:
								this.connectorBaseSetpointShiftCmd = connector;
								break;
							case 11:
								this.connectorBaseSetpoint = connector;
								break;
						}
						break;
				}
            }
        }

        /// <summary>
        /// Acts as the gate for sendSetpoint and SetValue, and because it requires
        /// connectorBaseSetpoint to exist, sendSetpointDb3 can use that connector without a null
        /// check.
        /// </summary>
        private System.Boolean alllConnectorsOK()
        {
            return
                this.isSetpointShiftPositive.HasValue
                && (this.connectorBaseSetpoint != null)
                && this.connectorBaseSetpoint.Value.HasValue
                && (this.connectorBaseSetpointShiftCmd != null)
                && this.connectorBaseSetpointShiftCmd.Value.HasValue
                && (this.connectorBaseSetpointMagnitude != null)
                && this.connectorBaseSetpointMagnitude.Value.HasValue;
        }

#region Version 1

        /// <summary>
        /// This parser will parse a packet and update connected ports
        /// </summary>
        public override Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket ParsePacket(
            Lorralor.Assemble.Model.Communication.EnOcean.common.IParseDataVLD radioPacketVLD)
        {
            byte cmd;
            Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket retValue = null;

            // While this is set, SetValue returns without answering; the finally block clears it
            // again even on the early return or an exception.
            this.receiveMessageActive = true;
            try
            {
                if (radioPacketVLD.UserData.Length < 1)
                {
                    return null;
                }

                // Bit 7 is the shift sign, the low nibble the command, and bits 5-6 the subtype
                // for command 0x02. Example: 0xC2 gives nibble 2, subtype (0xC2 >> 5) & 3 = 2 and
                // a positive shift, so the packet leads to a forced answer.
                cmd = radioPacketVLD.UserData[0];

                // Setpoint ShiftPositive
                this.isSetpointShiftPositive = Lorralor.Assemble.Model.Common.Bits.IsBitSet(cmd, 7);

                // Only low nibbles 0x00 and 0x02 are handled; every other nibble, and subtype 3
                // under 0x02, leaves retValue null, so no answer goes out.
                switch (cmd & 0xF)
                {
                    case 0x00:
                        { 
                            retValue = sendSetpoint(false);
                            break;
                        }
                    case 0x02:
                        {
                            int type = (cmd >> 5) & 0x3;
                            if (type == 0)
                            {
                                // Subtype 0 reads the remaining fields only while the connectors
                                // are not yet all valid; once they are, later subtype-0 packets no
                                // longer overwrite them.
                                if (!this.alllConnectorsOK())
                                {
                                    ParseRemainingTemperatur(radioPacketVLD, cmd);
                                }

                                // send
                                retValue = sendSetpoint(false);
                            }
                            else if (type == 1)
                            {
                                if (this.connectorTemperature != null)
                                {
                                    if (radioPacketVLD.UserData.Length > 1)
                                    {
                                        // The raw byte is passed with the raw range 0..255 and the
                                        // connector's Min/Max; a packet without this byte leaves
                                        // the temperature unchanged.
                                        this.connectorTemperature.Value = 
                                            Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)radioPacketVLD.UserData[1],
                                                                                                        this.connectorTemperature.Min,
                                                                                                        this.connectorTemperature.Max,
                                                                                                        0, 255,
                                                                                                        this.connectorTemperature.DecimalPlaces);
                                    }
                                }

                                if (this.connectorHumidity != null && this.isHumidity)
                                {
                                    // HUMIDITY
                                    if (radioPacketVLD.UserData.Length > 2)
                                    {
                                        // Humidity uses a raw range of 0..250 instead of 255, and
                                        // it is only written for device types that set isHumidity.
                                        this.connectorHumidity.Value = 
                                            Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue(
                                                (double)radioPacketVLD.UserData[2],
                                                this.connectorHumidity.Min, 
                                                this.connectorHumidity.Max, 
                                                0, 
                                                250,
                                                this.connectorHumidity.DecimalPlaces);
                                    }
                                }


                                if (!this.alllConnectorsOK())
                                {
                                    ParseRemainingTemperatur(radioPacketVLD, cmd);
                                }

                                // send
                                retValue = sendSetpoint(false);
                            }
                            else if (type == 2)
                            {
                                // Subtype 2 always reads the remaining fields and forces an
                                // answer, even when its bytes equal the last ones sent.
                                this.ParseRemainingTemperatur(radioPacketVLD, cmd);

                                // send forced
                                retValue = sendSetpoint(true);
                            }

                            break;
                        }
                }
            }
            finally
            {
                this.receiveMessageActive = false;
            }

            return retValue;
        }

        private void ParseRemainingTemperatur(
            Lorralor.Assemble.Model.Communication.EnOcean.common.IParseDataVLD radioPacketVLD, 
            byte cmd)
        {
            // Needs at least six bytes; shorter packets change nothing. Byte 3 is the shift
            // offset, byte 4 the base setpoint, and byte 5 packs magnitude, fan speed and
            // occupancy.
            if (radioPacketVLD.UserData.Length > 5)
            {
                int t10;
                byte temperatur;
                byte b3;
                int t;
                byte tOffset = radioPacketVLD.UserData[3];
                temperatur = radioPacketVLD.UserData[4];

                // TEMPERATUR
                if (this.connectorBaseSetpoint != null)
                {
                    // Only raw values 15..30 are accepted, matching the 15..TEMP_SCALE_30 range;
                    // anything else leaves the base setpoint unchanged.
                    if (temperatur > 14 && temperatur < 31)
                    {
                        this.connectorBaseSetpoint.Value = 
                            Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue(
                                (double)temperatur, 
                                this.connectorBaseSetpoint.Min, 
                                this.connectorBaseSetpoint.Max,
                                15, 
                                TEMP_SCALE_30,
                                this.connectorBaseSetpoint.DecimalPlaces);
                    }
                }

                // Example: b3 = 0x57 gives magnitude 5 from the high nibble, fan speed 3 from bits
                // 1-3 and occupancy set from bit 0.
                b3 = radioPacketVLD.UserData[5];

                // Temperatur-Offset
                t10 = b3 >> 4;
                // Values outside 1..10 are ignored, so the connector keeps its last valid
                // magnitude.
                if (this.connectorBaseSetpointMagnitude != null)
                {
                    if (t10 > 0 && t10 < 11) // skip initial values send from pairing
                    {
                        this.connectorBaseSetpointMagnitude.Value = t10;
                    }

                    // LOAD SETPOINT VALUE
                    if (this.connectorBaseSetpointShiftCmd != null)
                    {
                        // The bounds -t10..t10 come from this packet's nibble, not from the
                        // magnitude connector, and they are used even when the nibble was rejected
                        // above. This step is reached only when the magnitude connector exists.
                        this.connectorBaseSetpointShiftCmd.Value = 
                            Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)tOffset,
                                                                                        (-t10),
                                                                                        (t10),
                                                                                        0,
                                                                                        255,
                                                                                        this.connectorBaseSetpointShiftCmd.DecimalPlaces);
                    }
                }

                //---
                // FAN_SPEED
                if (this.connectorFanspeeds != null && this.isFan)
                {
                    // The shift binds tighter than the AND, so this extracts bits 1-3; values 5..7
                    // are ignored and leave the fan connector unchanged.
                    t = b3 >> 1 & 7;
                    if (t < 5)
                    {
                        this.connectorFanspeeds.Value = t;
                    }
                }

                // OCCUPANCIES
                if (this.connectorOccupancy != null && this.isOcc)
                {
                    this.connectorOccupancy.Value = Lorralor.Assemble.Model.Common.Bits.IsBitSet(b3, 0) ? 
                        this.connectorOccupancy.Max : this.connectorOccupancy.Min;
                }
            }
        }

        /// <summary>
        /// Returns null while the connectors are incomplete, or when forceSend is false and all
        /// four bytes match the last answer. Otherwise it returns a new packet and records its
        /// bytes.
        /// </summary>
        private Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket sendSetpoint(System.Boolean forceSend)
        {
            if (!alllConnectorsOK())
            {
                // not answering at all
                return null;
            }

            // The wire order differs from the helper names: UserData is filled as Db1 (buttons and
            // sign), Db0 (shift), Db3 (base setpoint), Db2 (occupancy, fan, magnitude).
            byte payloadDb1 = this.sendSetpointDb1(this.isSetpointShiftPositive.Value);
            byte payloadDb0 = this.sendSetpointDb0();
            byte payloadDb3 = this.sendSetpointDb3();
            byte payloadDb2 = this.sendSetpointDb2();

            // was unchanged or is sent forced
            System.Boolean dropRecvMessage = !forceSend && (this.baseSetPoint == payloadDb3) && (this.hbLight == payloadDb2) && (this.setPointMagnitude == payloadDb1) && (this.setPointCommand == payloadDb0);

            if (dropRecvMessage)
            {
                // dont answer at all
                return null;
            }

            Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacketVLD answer = 
                new Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacketVLD(0x04, true);
            // The cached bytes are updated only here, when an answer is actually built, so a
            // dropped or failed attempt does not move the comparison baseline.
            this.setPointMagnitude = payloadDb1;
            answer.UserData[0] = payloadDb1;
            this.setPointCommand = payloadDb0;
            answer.UserData[1] = payloadDb0;
            this.baseSetPoint = payloadDb3;
            answer.UserData[2] = payloadDb3;
            this.hbLight = payloadDb2;
            answer.UserData[3] = payloadDb2;
            return answer;
        }

        /// <summary>
        /// Packs occupancy into bit 0, fan speed into bits 1-3 and magnitude into bits 4-7.
        /// Example: occupancy above Min, fan 2 and magnitude 5 give 1 + 4 + 80 = 85 (0x55). The
        /// parts are added without masking, so a fan value above 7 carries into the magnitude bits
        /// and the byte cast cuts off anything above 255.
        /// </summary>
        private System.Byte sendSetpointDb2()
        {
            int db2 = 0;
            if (this.connectorOccupancy != null)
            {
                if (this.connectorOccupancy.Value.HasValue)
                {
                    // Any value other than Min counts as occupied, which mirrors the parse side,
                    // where bit 0 maps to Max or Min.
                    if (this.connectorOccupancy.Value.Value != this.connectorOccupancy.Min)
                    {
                        db2 = 1;
                    }
                }
            }

            if (this.connectorBaseSetpointMagnitude != null)
            {
                if (this.connectorBaseSetpointMagnitude.Value.HasValueGT0)
                {
                    db2 = db2 + ((int)this.connectorBaseSetpointMagnitude.Value.Value << 4);
                }
            }
            // When there is no fan feature or no fan value, 14 (binary 1110) fills bits 1-3 with
            // 7, a value that the parse side never accepts as a fan speed.
            if (this.isFan && this.connectorFanspeeds != null && this.connectorFanspeeds.Value.HasValue)
            {
                db2 = db2 + ((int)this.connectorFanspeeds.Value.Value << 1);
            }
            else
            {
                // 1110 sent if value is undefined
                db2 = db2 + 14; 
            }
            return (System.Byte)db2;
        }

        /// <summary>
        /// This inverts the parse mapping: the connector value is passed with the raw range 15..30
        /// and the connector's Min/Max as the source. It returns 0 when the value is not above
        /// zero.
        /// </summary>
        private System.Byte sendSetpointDb3()
        {
            if (this.connectorBaseSetpoint.Value.HasValueGT0)
            {
                return (System.Byte)
                        Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue(
                            this.connectorBaseSetpoint.Value.Value, 15, RoomOperationUnitParser_D211.TEMP_SCALE_30,
                            this.connectorBaseSetpoint.Min, this.connectorBaseSetpoint.Max, 0);
            }
            return 0;
        }

        /// <summary>
        /// This inverts the parse mapping of the shift offset, passing the range
        /// -magnitude..magnitude against 0..255. It returns 0 when either connector lacks a usable
        /// value, and it also returns 0 when the magnitude is not above zero.
        /// </summary>
        private System.Byte sendSetpointDb0()
        {
            // This Box shows and sets temperature shift out of buttons
            if (this.connectorBaseSetpointShiftCmd != null)
            {
                if (this.connectorBaseSetpointShiftCmd.Value.HasValue && this.connectorBaseSetpointMagnitude != null)
                {
                    if (this.connectorBaseSetpointMagnitude.Value.HasValueGT0)
                    {
                        return (System.Byte)
                            Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue(
                                this.connectorBaseSetpointShiftCmd.Value.Value, 0, 255,
                                -this.connectorBaseSetpointMagnitude.Value.Value,
                                this.connectorBaseSetpointMagnitude.Value.Value, 0);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Bit 1 is always set, hold sets bit 4, plus bit 5, power bit 6, and the sign taken from
        /// the last received command sets bit 7. Example: plus pressed with a positive shift gives
        /// 2 + 32 + 128 = 162 (0xA2).
        /// </summary>
        private System.Byte sendSetpointDb1(System.Boolean shiftPositive)
        {
            // buttons 
            byte hdd = 2;
            if (this.connectorHold != null && this.connectorHold.Value.HasValueGT0) // hold as pressed
            {
                hdd = Lorralor.Assemble.Model.Common.Bits.SetBit(hdd, 4, true);
            }
            if (this.connectorPlus != null && this.connectorPlus.Value.HasValueGT0) // PLUS pressed as pressed
            {
                hdd = Lorralor.Assemble.Model.Common.Bits.SetBit(hdd, 5, true);
            }
            if (this.connectorPower != null && this.connectorPower.Value.HasValueGT0) // pwr as pressed
            {
                hdd = Lorralor.Assemble.Model.Common.Bits.SetBit(hdd, 6, true);
            }

            if (shiftPositive)
            {
                hdd = Lorralor.Assemble.Model.Common.Bits.SetBit(hdd, 7, true);
            }

            return hdd;
        }

#endregion


#region Interface IEnoceanSetValue Members

        /// <summary>
        /// Always returns OK; whether anything is sent is reported only through answer, which stays
        /// null during parsing, for output connectors, before the connectors are complete and for
        /// connectors not listed below.
        /// </summary>
        public Lorralor.Assemble.Model.Common.ResultInfo SetValue(
            Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnector connector, 
            out Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket answer)
        {
            answer = null;
            if (this.receiveMessageActive)
            {
                // Do nothing
                return Lorralor.Assemble.Model.Common.ResultInfo.OK;
            }

            if (connector.IsInput || connector.IsParameter)
            {
                if (!alllConnectorsOK())
                {
                    return Lorralor.Assemble.Model.Common.ResultInfo.OK;
                }

                // The temperature and humidity connectors are not in this list, so changing them
                // never produces an answer; only the button, setpoint, occupancy and fan
                // connectors do.
                if (connector == this.connectorHold || 
                    connector == this.connectorPlus || 
                    connector == this.connectorPower || 
                    connector == this.connectorBaseSetpointShiftCmd ||
                    connector == this.connectorBaseSetpointMagnitude || 
                    connector == this.connectorBaseSetpoint || 
                    connector == this.connectorOccupancy || 
                    connector == this.connectorFanspeeds)
                {
                    answer = this.sendSetpoint(false);
                    return Lorralor.Assemble.Model.Common.ResultInfo.OK;
                }
            }
            return Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }

#endregion
    }
}
