namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{

// EnOcean A5-10-xx

/*
0x01: TempSetFanOcc_01: Temperature sensor & Setpoint unit including Fan speed selection and Occupancy button (RTSM11) R Sensortemperature, S Setpoint, F Fanspeed selection, O Occupancy button

0x02: TempSetFanDN_02: Temperature sensor & Setpoint unit including Fan speed selection and Day night button (STR533-015b) R Sensortemperature, S Setpoint, F Fanspeed selection, D Day night button

0x03: TempSet_03: Temperature sensor & Setpoint, Humidity sensor

0x04: TempSetFan_04: Temperature sensor & Setpoint unit including Fanspeed selection
0x05: TempSetOcc_05: Temperature sensor & Setpoint, Occupancy button
0x06: TempSetDN_06: Temperature sensor & Setpoint, Day nigt button
0x07: TempFan_07: Temperature sensor (TF.3) including fan selectionSetpoint external
0x08: TempFanOcc_08: Temperature sensor including fan seletion and Occupancy button (R TF.3, F, O)
0x09: TempFanDN_09: Temperature sensor including fan seletionand Day night button (R TF.3, F, D)
0x0A: TempSetSIC_0A: Temperature sensor & Setpoint & Single Input Contact (e.g. window contact)
0x0B: TempSIC_0B: Temperature sensor & Single Input Contact (e.g. window contact)
0x0C: TempOcc_0C: Temperature sensor & Occupancy button
0x0D: TempDN_0D: Temperature sensor & Day nigt button
0x10: TempHumSetOcc_10: Temperature sensor & Humidity, Setpoint; Occupancy button
0x11: TempHumSetDN_11: Temperature sensor & Humidity, Setpoint; Day night button
0x12: TempHumSet_12: Temperature sensor & Humidity, Setpoint
0x13: TempHumOcc_13: Temperature sensor & Humidity; Occupancy button
0x14: TempHumDN_14: Temperature sensor & Humidity; Day night button
0x15: Temp10Set_15: Temperature sensor R 10bit, Setpoint, Fan speed selection
0x16: Temp10SetOcc_16: Temperature sensor 10Bit, Setpoint, Fan speed selection, Occupancy button
0x17: Temp10Occ_17: Temperature sensor 10Bit, Fan speed selection, Occupancy
0x18: TempSetFanIllOcc_18: Temperature sensor & setpoint unit including Fan speed selection, Illumination and Occupancy
0x19: TempSetFanHumOcc_19: Temperature sensor & setpoint unit including Fan speed selection, Humidity and Occupancy
0x1A: TempSetFanVoltOcc_1A: Temperature sensor & setpoint unit including Fan speed selection, Supply voltage (e.g Potenitometer) and Occupancy
0x1B: TempIllFanVoltOcc_1B: Temperature sensor & Illumination unit including Fan speed selection, Supply voltage (e.g Potenitometer) and Occupancy
0x1C: TempSetIllFanOcc_1C: Temperature sensor & Illumination unit including Fan speed selection, Setpoint and Occupancy
0x1D: TempSetHumFanOcc_1D: Temperature sensor & Humidity unit including Fan speed selection, Setpoint and Occupancy
0x1E: TempIllFanVoltOcc_1E: Rocker On, Off(Dim value), Temperature, radio link test ON, radio link test OFF; Not implemented yet
0x1F: TempSetFanOcc_1F: Temperature sensor & setpoint unit including Fan speed selection and Occupancy unit (Battery version)
0x20: TempSetOccBatMode_20: Temperature sensor & setpoint, Occupancy button and Battery voltage, Operation Mode.
0x21: TempSetHumOccBatMode_21: Temperature sensor & setpoint, Occupancy button, Battery voltage, Operation Mode and Humidity.
0x22: TempSetHumFan_22: Temperature sensor & setpoint, Fan selection and Battery voltage, Operation Mode and Humidity.
0x23: TempHumSetFanOcc_23: Temperature sensor & setpoint unit: Occupancy, fan speed selection, humidity measurement and setting and battery voltage.
*/

    public class RoomOperationParser_A510 : RadioPacket4BSParser_A5
    {
        /// <summary>
        /// Profile subtype numbers as carried in the telegram; the value also picks the decoding
        /// branch in ParsePacket.
        /// </summary>
        public enum DeviceTypes : byte
        {
            /// <summary>
            /// Temperature sensor & Setpoint unit including Fan speed selection and Occupancy button (RTSM11)
            ///  R Sensortemperature, S Setpoint, F Fanspeed selection, O Occupancy button
            /// </summary>
            TempSetFanOcc_01 = 0x01,

            /// <summary>
            /// Temperature sensor & Setpoint unit including Fan speed selection and Day night button (STR533-015b)
            /// R Sensortemperature, S Setpoint, F Fanspeed selection, D Day night button
            /// </summary>
            TempSetFanDN_02 =  0x02,

            /// <summary>
            /// Temperature sensor & Setpoint, Humidity sensor
            /// </summary>
            TempSet_03 = 0x03,

            /// <summary>
            /// Temperature sensor & Setpoint unit including Fanspeed selection
            /// </summary>
            TempSetFan_04 = 0x04,

            /// <summary>
            /// Temperature sensor & Setpoint, Occupancy button
            /// </summary>
            TempSetOcc_05 = 0x05,

            /// <summary>
            /// Temperature sensor & Setpoint, Day nigt button
            /// </summary>
            TempSetDN_06 = 0x06,

            /// <summary>
            /// Temperature sensor (TF.3) including fan seletion Setpoint external
            /// </summary>
            TempFan_07 = 0x07,

            /// <summary>
            ///  Temperature sensor including fan seletion and Occupancy button (R TF.3, F, O)
            /// </summary>
            TempFanOcc_08 = 0x08,

            /// <summary>
            /// Temperature sensor including fan seletionand Day night button (R TF.3, F, D)
            /// </summary>
            TempFanDN_09 = 0x09,

            /// <summary>
            /// Temperature sensor & Setpoint & Single Input Contact (e.g. window contact)
            /// </summary>
            TempSetSIC_0A = 0x0A,

            /// <summary>
            /// Temperature sensor & Single Input Contact (e.g. window contact)
            /// </summary>
            TempSIC_0B = 0x0B,

            /// <summary>
            /// Temperature sensor & Occupancy button
            /// </summary>
            TempOcc_0C = 0x0C,

            /// <summary>
            /// Temperature sensor & Day nigt button
            /// </summary>
            TempDN_0D = 0x0D,

            /// <summary>
            /// Temperature sensor & Humidity, Setpoint; Occupancy button
            /// </summary>
            TempHumSetOcc_10 = 0x10,

            /// <summary>
            /// Temperature sensor & Humidity, Setpoint; Day night button
            /// </summary>
            TempHumSetDN_11 = 0x11,

            /// <summary>
            /// Temperature sensor & Humidity, Setpoint
            /// </summary>
            TempHumSet_12 = 0x12,

            /// <summary>
            /// Temperature sensor & Humidity; Occupancy button
            /// </summary>
            TempHumOcc_13 = 0x13,

            /// <summary>
            /// Temperature sensor & Humidity; Day night button
            /// </summary>
            TempHumDN_14 = 0x14,

            /// <summary>
            /// Temperature sensor R 10bit, Setpoint, Fan speed selection
            /// </summary>
            Temp10Set_15 = 0x15,

            /// <summary>
            /// Temperature sensor 10Bit, Setpoint, Fan speed selection, Occupancy button
            /// </summary>
            Temp10SetOcc_16 = 0x16,

            /// <summary>
            /// Temperature sensor 10Bit, Fan speed selection, Occupancy
            /// </summary>
            Temp10Occ_17 = 0x17,

            /// <summary>
            /// Temperature sensor & setpoint unit including Fan speed selection, Illumination and Occupancy
            /// </summary>
            TempSetFanIllOcc_18 = 0x18,

            /// <summary>
            /// Temperature sensor & setpoint unit including Fan speed selection, Humidity and Occupancy
            /// </summary>
            TempSetFanHumOcc_19 = 0x19,

            /// <summary>
            /// Temperature sensor & setpoint unit including Fan speed selection, Supply voltage (e.g Potenitometer) and Occupancy
            /// </summary>
            TempSetFanVoltOcc_1A = 0x1A,

            /// <summary>
            ///  Temperature sensor & Illumination unit including Fan speed selection, Supply voltage (e.g Potenitometer) and Occupancy
            /// </summary>
            TempIllFanVoltOcc_1B = 0x1B,

            /// <summary>
            /// Temperature sensor & Illumination unit including Fan speed selection, Setpoint and Occupancy
            /// </summary>
            TempSetIllFanOcc_1C = 0x1C,

            /// <summary>
            /// Temperature sensor & Humidity unit including Fan speed selection, Setpoint and Occupancy
            /// </summary>
            TempSetHumFanOcc_1D = 0x1D,

            /// <summary>
            /// Rocker On, Off(Dim value), Temperature, radio link test ON, radio link test OFF; Not implemented yet
            /// </summary>
            TempIllFanVoltOcc_1E = 0x1E,

            /// <summary>
            /// Temperature sensor & setpoint unit including Fan speed selection and Occupancy unit (Battery version)
            /// </summary>
            TempSetFanOcc_1F = 0x1F,

            /// <summary>
            /// Temperature sensor & setpoint, Occupancy button and Battery voltage, Operation Mode.
            /// </summary>
            TempSetOccBatMode_20 = 0x20,

            /// <summary>
            /// Temperature sensor & setpoint, Occupancy button, Battery voltage, Operation Mode and Humidity.
            /// </summary>
            TempSetHumOccBatMode_21 = 0x21,

            /// <summary>
            /// Temperature sensor & setpoint, Fan selection and Battery voltage, Operation Mode and Humidity.
            /// </summary>
            TempSetHumFan_22 = 0x22,

            /// <summary>
            /// Temperature sensor & setpoint unit: Occupancy, fan speed selection, humidity measurement and setting and battery voltage.
            /// </summary>
            TempHumSetFanOcc_23 = 0x23,
        }

        /// <summary>
        /// Device type dependent Operation modes
        /// </summary>
        public enum Modes : byte
        {
            Setpoint = 0,
            FrostProtection = 1,
            AutomaticControl = 2,
            Reserved = 3
        }

        /// <summary>
        /// Fixed at construction; ParsePacket switches on it for every telegram, so one instance
        /// decodes a single subtype.
        /// </summary>
        private DeviceTypes deviceType;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorTemperature;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorSetpoint;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorFanspeeds;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorOccupancy;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorHumidity;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorModes;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorSupplyVoltage;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorBatteryLevels;
        private Lorralor.Assemble.Model.Connect.PortConnector connectorIllumination;
        /// <summary>
        /// Every connector field is optional and stays null unless the matching type was passed in;
        /// each write in ParsePacket checks for null first, except the temperature connector.
        /// </summary>
        private Lorralor.Assemble.Model.Connect.PortConnector connectorNumber;

        /// <summary>
        /// Every element of multi must be an EnoceanPortConnector or the cast throws. When two
        /// connectors share a type, the later one wins, and connectors of unlisted types are
        /// ignored.
        /// </summary>
        public RoomOperationParser_A510(
            DeviceTypes deviceType,
            Lorralor.Assemble.Model.Connect.PortConnector temperature,
            Lorralor.Assemble.Model.Connect.PortConnector[] multi)
            : base(FunctionTypes.RoomOperating_10)
        {
            this.connectorTemperature = temperature;
            this.deviceType = deviceType;

            for (int i = 0; i < multi.Length; i++)
            {
                Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnector connector = 
                    (Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnector)multi[i];

                switch (connector.EnoceanType)
                {
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Number:
                        this.connectorNumber = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Position:
                        this.connectorSetpoint = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Humidity:
                        this.connectorHumidity = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Fanspeeds:
                        this.connectorFanspeeds = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Occupancy:
                    // Occupancy, handle position and day/night all land in one field because the
                    // occupancy bit in Db0 is decoded the same way for each of them.
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.HandlePositions:
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.DayNights:
                        this.connectorOccupancy = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Illumination:
                        this.connectorIllumination = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.SupplyVoltage:
                        this.connectorSupplyVoltage = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.BatteryLevels:
                        this.connectorBatteryLevels = connector;
                        break;
                    case Lorralor.Assemble.Model.Ports.Extensions.EnoceanPortConnectorTypes.Modes:
                        this.connectorModes = connector;
                        break;
                }
            }
        }

        public override byte DeviceType
        {
            get
            {
                return (byte)this.deviceType;
            }
        }

        /// <summary>This parser will parse a packet and update connected ports</summary>
        public override Lorralor.Assemble.Model.Communication.EnOcean.common.AnswerPacket ParsePacket(
            Lorralor.Assemble.Model.Communication.EnOcean.common.IParseData4 packet)
        {
            // Each subtype sets a group of these flags, and the decoding below reads only the
            // flags. A subtype with no case (none today) would set no flag and update nothing
            // except the number connector when it is null-guarded.
            bool isSingle = false;
            bool isHumidity = false;
            bool isSetOnHumidity = false;
            bool isSetFanMode = false;
            bool isSetOcc = false;
            bool readSetPointValue = false;
            bool withFan = false;
            bool useBat = false;
            bool useSetPointForHumidity = false;
            bool useIllum = false;
            bool use10BitTemperature = false;
            bool useVoltage = false;
            bool useRange250 = false;
            bool useTempRange250 = false;
            bool useSetPointForSpeederPoint = false;
            bool useSetPointDb3 = false;
            bool useIllumDb2 = false;
            bool useOccHold = false;
            bool useModes = false;
            bool useNumber = false;

            switch (this.deviceType)
            {
				case DeviceTypes.TempSetFanOcc_01:
				case DeviceTypes.TempSetFanDN_02:
				{
					// isSingle reads temperature inverted over 0..255 in Db1, with the setpoint in
					// Db2 and the fan switch in Db3.
					isSingle = true;
					isSetFanMode = true;
					isSetOcc = true;
					readSetPointValue = true;
					break;
				}
                case DeviceTypes.TempSetFan_04:
                {
                    isSingle = true;
                    isSetFanMode = true;
                    readSetPointValue = true;
                    break;
                }
                case DeviceTypes.TempSetOcc_05:
                case DeviceTypes.TempSetDN_06:
                case DeviceTypes.TempSetSIC_0A:
                {
                    useNumber = true;
                    isSingle = true;
                    readSetPointValue = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempSet_03:
                {
                    useNumber = true;
                    isSingle = true;
                    readSetPointValue = true;
                    break;
                }
                case DeviceTypes.TempFan_07:
                {
                    isSingle = true;
                    isSetFanMode = true;
                    break;
                }
                case DeviceTypes.TempFanOcc_08:
                case DeviceTypes.TempFanDN_09:
                {
                    isSingle = true;
                    isSetFanMode = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempSIC_0B:
                case DeviceTypes.TempOcc_0C:
                case DeviceTypes.TempDN_0D:
                {
                    useNumber = true;
                    isSingle = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempHumSetOcc_10:
                case DeviceTypes.TempHumSetDN_11:
                {
                    // Here temperature is inverted over 0..250, humidity is in Db2 and the
                    // setpoint is in Db3.
                    useTempRange250 = true;
                    isHumidity = true;
                    useSetPointDb3 = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempHumSet_12:
                {
                    useTempRange250 = true;
                    isHumidity = true;
                    useSetPointDb3 = true;
                    break;
                }
                case DeviceTypes.TempHumOcc_13:
                case DeviceTypes.TempHumDN_14:
                {
                    useNumber = true;
                    useTempRange250 = true;
                    isHumidity = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.Temp10Set_15:
                {
                    useNumber = true;
                    use10BitTemperature = true;
                    readSetPointValue = true;
                    break;
                }
                case DeviceTypes.Temp10SetOcc_16:
                {
                    useNumber = true;
                    use10BitTemperature = true;
                    readSetPointValue = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.Temp10Occ_17:
                {
                    useNumber = true;
                    use10BitTemperature = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempSetFanIllOcc_18:
				{
					// Illumination takes Db3, so the setpoint comes from Db2 and is read inverted
					// over 0..250.
					useIllum = true;
					useSetPointForHumidity = true;
					useTempRange250 = true;
					withFan = true;
					useOccHold = true;
                    break;
                }
                case DeviceTypes.TempSetFanHumOcc_19:
                {
                    isSetOnHumidity = true;
                    useSetPointForHumidity = true;
                    useTempRange250 = true;
                    withFan = true;
                    useOccHold = true;
                    break;
                }
                case DeviceTypes.TempSetFanVoltOcc_1A:
				{
					useVoltage = true;
					useSetPointForHumidity = true;
					useTempRange250 = true;
					withFan = true;
					useOccHold = true;
                    break;
                }
				case DeviceTypes.TempIllFanVoltOcc_1B:
				case DeviceTypes.TempIllFanVoltOcc_1E:
				{
					useVoltage = true;
					// Db3 already carries supply voltage, so illumination moves to Db2 and no
					// setpoint is decoded.
					useIllumDb2 = true;
					useTempRange250 = true;
					withFan = true;
					useOccHold = true;
                    break;
                }
				case DeviceTypes.TempSetIllFanOcc_1C:
				{
					useIllum = true;
					useSetPointForSpeederPoint = true;
					useTempRange250 = true;
					withFan = true;
					useOccHold = true;
                    break;
                }
                case DeviceTypes.TempSetHumFanOcc_1D:
                {
                    isSetOnHumidity = true;
                    useSetPointForSpeederPoint = true;
                    useTempRange250 = true;
                    withFan = true;
                    useOccHold = true;
                    break;
                }
                case DeviceTypes.TempSetFanOcc_1F:
                {
                    isSingle = true;
                    isSetFanMode = true;
                    useOccHold = true;
                    readSetPointValue = true;
                    break;
                }
                case DeviceTypes.TempSetOccBatMode_20:
                {
                    useSetPointDb3 = true;
                    // useRange250 reads temperature over 0..250 without inversion, unlike
                    // useTempRange250.
                    useRange250 = true;
                    useBat = true;
                    useModes = true;
                    isSetOcc = true;
                    break;
                }
				case DeviceTypes.TempSetHumOccBatMode_21:
				{
					useSetPointDb3 = true;
					isHumidity = true;
					useRange250 = true;
					useBat = true;
					useModes = true;
                    isSetOcc = true;
                    break;
                }
                case DeviceTypes.TempSetHumFan_22:
                {
                    withFan = true;
                    useRange250 = true;
                    isHumidity = true;
                    useSetPointDb3 = true;
                    break;
                }
				case DeviceTypes.TempHumSetFanOcc_23:
				{
					withFan = true;
					useRange250 = true;
                    isHumidity = true;
                    useSetPointDb3 = true;
                    isSetOcc = true;
                    break;
				}
			}

			// The 10-bit temperature is the low 2 bits of Db2 as the high part plus Db1, for
			// example Db2=0x02, Db1=0x10 gives 528. It is read inverted, Max to Min, over
			// 0..SCALE_10BIT.
			if (use10BitTemperature)
			{
				// 10Bit temp
				this.connectorTemperature.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)(packet.Db1 + ((packet.Db2 & 3) * 256)),
					this.connectorTemperature.Max, this.connectorTemperature.Min, 0, SCALE_10BIT, this.connectorTemperature.DecimalPlaces);
				// In this layout the setpoint is the upper 6 bits of Db2, so Db2/4 runs 0..63 and
				// maps over 0..64.
				if (readSetPointValue && this.connectorSetpoint != null)
				{
					// SETPOINT
					this.connectorSetpoint.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)(packet.Db2 / 4),
						this.connectorSetpoint.Min, this.connectorSetpoint.Max, 0, (64), this.connectorSetpoint.DecimalPlaces);
				}
			}
			else
			{
				// The order matters because several subtypes set more than one range flag and only
				// the first true branch applies. If no flag is set, the temperature is left
				// unchanged.
				if (isSingle)
				{
					// Min and Max are swapped on purpose, so a raw 0 gives Max and 255 gives Min.
					this.connectorTemperature.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db1,
						this.connectorTemperature.Max, this.connectorTemperature.Min, (0), 255, this.connectorTemperature.DecimalPlaces);
				}
				else if (useTempRange250)
				{
					// 250
					this.connectorTemperature.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db1,
						this.connectorTemperature.Max, this.connectorTemperature.Min, (0), 250, this.connectorTemperature.DecimalPlaces);
				}
				else if (useRange250)
				{
					// 250
					this.connectorTemperature.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db1,
						this.connectorTemperature.Min, this.connectorTemperature.Max, (0), 250, this.connectorTemperature.DecimalPlaces);
				}

				// The setpoint branches are exclusive and are checked in this order, so a subtype
				// with several setpoint flags uses the first one.
				if (this.connectorSetpoint != null)
				{
					if (readSetPointValue)
					{
						// SETPOINT
						this.connectorSetpoint.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db2,
							this.connectorSetpoint.Min, this.connectorSetpoint.Max, 0, (255), this.connectorSetpoint.DecimalPlaces);
					}
					else if (useSetPointForHumidity)
					{
						// range250
						this.connectorSetpoint.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db2,
							this.connectorSetpoint.Max, this.connectorSetpoint.Min, (0), 250, this.connectorSetpoint.DecimalPlaces);
					}
					else if (useSetPointForSpeederPoint)
					{
						// 250
						this.connectorSetpoint.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db2,
							this.connectorSetpoint.Min, this.connectorSetpoint.Max, (0), 250, this.connectorSetpoint.DecimalPlaces);
					}
					else if (useSetPointDb3)
					{
                        this.connectorSetpoint.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db3,
                            this.connectorSetpoint.Min, this.connectorSetpoint.Max, 0, (255), this.connectorSetpoint.DecimalPlaces);
					}
				}
			}

			// SUPPLY_VOLTAGE
			if (useVoltage && this.connectorSupplyVoltage != null)
			{
				// Only 0..250 are measured values; 251..255 clear the value to NaN instead of
				// scaling past Max.
				if (packet.Db3 < 251) // ENOCEAN: 0xFB ... 0xFF are charge codes
				{
					this.connectorSupplyVoltage.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db3,
						this.connectorSupplyVoltage.Min, this.connectorSupplyVoltage.Max, 0, (250), this.connectorSupplyVoltage.DecimalPlaces);
				}
				else
				{
					this.connectorSupplyVoltage.Value = Lorralor.Assemble.Model.Common.NullReasons.NaN;
				}
			}

			//-------
			if (this.connectorIllumination != null)
			{
				if (useIllum)
				{
					// The same 251..255 cut-off applies to illumination in Db3.
					if (packet.Db3 < 251)
					{
						this.connectorIllumination.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db3,
							this.connectorIllumination.Min, this.connectorIllumination.Max, 0, (250), this.connectorIllumination.DecimalPlaces);
					}
					else
					{
						this.connectorIllumination.Value = Lorralor.Assemble.Model.Common.NullReasons.NaN;
					}
				}
				else if (useIllumDb2)
				{
					if (packet.Db2 < 251)
					{
						this.connectorIllumination.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db2,
							this.connectorIllumination.Min, this.connectorIllumination.Max, 0, (250), this.connectorIllumination.DecimalPlaces);
					}
					else
					{
						this.connectorIllumination.Value = Lorralor.Assemble.Model.Common.NullReasons.NaN;
					}
				}
			}

			//-------

			// FAN_SPEED
			if (this.connectorFanspeeds != null)
			{
				// If Db3 is 210 or more, fan stays 0; the thresholds are upper bounds checked from
				// low to high.
				int fan = 0;

				if (isSetFanMode)
				{
					if (packet.Db3 < 145)
					{
						// Any Db3 below 145, including 0, counts as automatic.
						fan = 4; // AUTO
					}
					else if (packet.Db3 < 165)
					{
						fan = 3;
					}
					else if (packet.Db3 < 190)
					{
						fan = 2;
					}
					else if (packet.Db3 < 210)
					{
						fan = 1;
					}

					this.connectorFanspeeds.Value = fan;
				}
				else if (withFan)
				{
					// The top 3 bits of Db0 give the stage, for example Db0=0x60 gives 3.
					fan = packet.Db0 / 32;
					this.connectorFanspeeds.Value = fan;
				}
			}

			if (this.connectorHumidity != null)
			{
				// HUMIDITY
				if (isHumidity)
				{
					this.connectorHumidity.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db2,
						this.connectorHumidity.Min, this.connectorHumidity.Max, 0, (250), this.connectorHumidity.DecimalPlaces);
				}
				else if (isSetOnHumidity)
				{
					this.connectorHumidity.Value = Lorralor.Assemble.Model.Compatibility.MathMfc.RangeValue((double)packet.Db3,
						this.connectorHumidity.Min, this.connectorHumidity.Max, 0, (250), this.connectorHumidity.DecimalPlaces);
				}
			}

			// OCCUPANCIES
			if (this.connectorOccupancy != null)
			{
				if (isSetOcc)
				{
					// Bit 0 set gives Max and clear gives Min, with nothing in between.
					this.connectorOccupancy.Value =
						Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 0) ? this.connectorOccupancy.Max : this.connectorOccupancy.Min;
				}
				else if (useOccHold)
				{
					// Bit 1 tells whether bit 0 is valid. Without it the value is set to a
					// NullReason instead of guessing occupancy.
					if (Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 1))
					{
						this.connectorOccupancy.Value = Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 0) ? this.connectorOccupancy.Max : this.connectorOccupancy.Min;
					}
					else
					{
						this.connectorOccupancy.Value = Lorralor.Assemble.Model.Common.NullReasons.AlreadyAnswered;
					}
				}
			}

			 // BATTERIES
			 if (useBat && this.connectorBatteryLevels != null)
			 {
				  // Bit 4 set means low battery and maps to Min.
				  this.connectorBatteryLevels.Value =
					 Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 4)
					 ? this.connectorBatteryLevels.Min
					 : this.connectorBatteryLevels.Max;
			 }

			// Modes
			if (useModes && this.connectorModes != null)
			{
				// (-> 0 (0000) Setpoint, Temperature is setpoint
				// -> 1 (0001) Frost protection
				// -> 2 (0010) automatic control
				this.connectorModes.Value =
					(Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 5) ? 1 : 0)
					+ (Lorralor.Assemble.Model.Common.Bits.IsBitSet(packet.Db0, 6) ? 2 : 0);
			}

			if (useNumber && this.connectorNumber != null)
			{
				// The raw Db3 byte is copied without scaling.
				this.connectorNumber.Value = packet.Db3;
			}

			 // This profile never answers, so no reply telegram is produced.
			 return null;
        }
    }
}
