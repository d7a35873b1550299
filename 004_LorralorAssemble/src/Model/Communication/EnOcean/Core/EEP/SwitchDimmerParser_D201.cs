/*
 * Parses and builds variable-length radio telegrams for a switching or dimming actuator with
 * optional energy and power metering, and maps them onto port connectors. The constructor picks
 * capability flags from the device type, sizes the per-channel connector arrays and counts the
 * connectors, then Initialize queues the configuration and measurement packets. GetValue is polled
 * and returns at most one packet per call: a status query, a set-output command when inputs and
 * outputs differ, a queued packet, or a measurement query. ParsePacket writes status and
 * measurement responses into the output connectors and stamps their arrival times. SetValue
 * rebuilds packets after input or parameter changes, and GetValueResultInfo turns those time
 * stamps into timeout results.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Communication.EnOcean.EEP;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Compatibility;

using System;

using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP {
	/// <summary>
	/// Implements both the polled read path (GetValue, ParsePacket) and the write path (SetValue).
	/// The two share the countdown fields, the queued packets and the response time stamps.
	/// </summary>
	public class SwitchDimmerParser_D201 : RadioPacketVLDParser_D2, IEnoceanGetValue, IEnoceanSetValue {
		#region enum DeviceTypes

		/// <summary>
		/// Each member has a case in the constructor's switch that sets the capability flags.
		/// DeviceType returns the underlying byte.
		/// </summary>
		public enum DeviceTypes : byte {
			PowerSensor_00 = 0x00,
			PowerSensor_01 = 0x01,
			PowerSensor_02 = 0x02,
			PowerSensor_03 = 0x03,
			PowerSensor_04 = 0x04,
			PowerSensor_05 = 0x05,
			PowerSensor_06 = 0x06,
			PowerSensor_07 = 0x07,
			PowerSensor_08 = 0x08,
			PowerSensor_09 = 0x09,
			PowerSensor_0A = 0x0A,
			PowerSensor_0B = 0x0B,
			PowerSensor_10 = 0x10,
			PowerSensor_11 = 0x11,
			PowerSensor_PSC = 0xFF
		} 

		#endregion

		#region enum:Commands

		/// <summary>
		/// ParsePacket reads these codes with Bits.Get4pos0 from the first user-data byte and acts
		/// only on StatusResponse and MeasurementResponse. The outgoing builders write 0x01, 0x03,
		/// 0x05 and 0x06 as literals.
		/// </summary>
		private enum Commands : byte {
			SetOutput			= 0x01,
			SetLocal			= 0x02,
			StatusQuery			= 0x03,
			StatusResponse		= 0x04,
			SetMeasurement		= 0x05,
			MeasurementQuery	= 0x06,
			MeasurementResponse	= 0x07
		} 
		#endregion

		#region enum:MeasurementUnits

		/// <summary>
		/// Unit field of a measurement response. ParsePacket converts energy units to KiloWattHour
		/// and KiloWatt to Watt before writing the outputs.
		/// </summary>
		public enum MeasurementUnits : byte {
			WattSec		= 0x00,
			WattHour	= 0x01,
			KiloWattHour= 0x02,
			Watt		= 0x03,
			KiloWatt	= 0x04
		} 
		#endregion

		#region enum:ErrorLevels

		/// <summary>
		/// Error level read with Bits.Get2pos6 from a status response. When ErrorReport is set it
		/// is written to ErrorOut as its byte value.
		/// </summary>
		public enum ErrorLevels : byte {
			OK		= 0x00,
			Warning	= 0x01,
			Error	= 0x02
		} 
		#endregion

		#region enum:SwitchModes

		public enum SwitchModes : byte {
			Switch	= 0x00,
			Dimm1	= 0x01,
			Dimm2	= 0x02,
			Dimm3	= 0x03
		} 
		#endregion

		#region enum:DefaultStates

		public enum DefaultStates : byte {
			Off			= 0x00,
			On			= 0x01,
			Previous	= 0x02,
			Unused		= 0x03
		} 
		#endregion

		public const Double SCALE_TIME_MAX = 7.5;

		DeviceTypes deviceType;
		/// <summary>
		/// Is 2 for PowerSensor_10 and PowerSensor_11 and 1 for every other type. Index Channels
		/// itself is the extra all-channels slot that exists only when ShowInputChannel is set.
		/// </summary>
		UInt16		channels		= 0;
		/// <summary>
		/// Set once in the constructor from the capability-dependent connector tally.
		/// </summary>
		UInt16		connectorCount	= 0;
		Boolean		localControl;
		
		//Measurement
		Boolean		energyMeasurement;
		Boolean		powerMeasurement;
		
			//Capabilities:
		Boolean		dimming;
		/// <summary>
		/// These capability flags are fixed by the constructor's switch. Each one decides whether a
		/// connector array is allocated, whether a configuration bit is written, or whether a
		/// response field is read.
		/// </summary>
		Boolean		dimmConf;
		Boolean		localConConf;
		Boolean		taughtinConf;
		Boolean		uiMode;
		Boolean		overCurrent;
		Boolean		overCurrentConf;
		Boolean		measureRollover;
		Boolean		measureAutoscale;
		Boolean		measureConf;
		Boolean		defaulStateConfig;
		Boolean		errorReport;
		Boolean		powerFailure;
		Boolean		measureAutoReporting;

		Boolean		getValueInterval;
		/// <summary>
		/// Is false after construction. When true, every per-channel array gets one more slot for
		/// the all-channels address 0x1F.
		/// </summary>
		Boolean		showInputChannel;
		Boolean		statusAutoReporting;

		/// <summary>
		/// Is true while ParsePacket or the parameter branch of SetValue runs. Finally blocks reset
		/// it, so it also clears on an early return or an exception.
		/// </summary>
		Boolean		isParsing;

		/// <summary>
		/// Parameter connectors read when the configuration and measurement packets are built. A
		/// null connector, or one whose value is not above zero, leaves its bit clear or keeps the
		/// default byte. The E and P suffixes belong to the energy and power measurement packets.
		/// </summary>
		public PortConnector ResetMeasurementParE;
		public PortConnector MeasurementDeltaParE;
		public PortConnector MaxTimeParE;
		public PortConnector MinTimeParE;
		public PortConnector MeasurementDeltaParP;
		public PortConnector MaxTimeParP;
		public PortConnector MinTimeParP;
		public PortConnector StatusTimerPar;
		public PortConnector TaughtInDevicesPar;
		public PortConnector Timer1Par;
		public PortConnector Timer2Par;
		public PortConnector Timer3Par;
		public PortConnector OverCurrentShutDownPar;
		public PortConnector ResetOverCurrentShutdownPar;
		public PortConnector LocalControlConfigPar;
		public PortConnector UiModePar;
		public PortConnector PowerFailureDetectionPar;
		public PortConnector DefaultStatePar;

		/// <summary>
		/// Per-channel inputs. ValueInp holds the requested level. ModusPar, allocated only with
		/// Dimming, holds the mode sent in the set-output command.
		/// </summary>
		public PortConnector[] ModusPar;
		public PortConnector[] ValueInp;

		/// <summary>
		/// Per-channel outputs filled by ParsePacket. Every array except ValueOut stays null when
		/// its capability flag is off, so it may only be indexed behind that same flag.
		/// </summary>
		public PortConnector[] ValueOut;
		public PortConnector[] EnergyOut;
		public PortConnector[] PowerOut;
		public PortConnector[] OverCurrentOut;
		public PortConnector[] ErrorOut;
		public PortConnector[] PowerFailureOut;

		/// <summary>
		/// Queued packets that GetValue hands out once each, only after the status matches and a
		/// response has arrived. Null means nothing is queued. Initialize and SetValue rebuild
		/// them.
		/// </summary>
		AnswerPacket	ansConfig;
		AnswerPacket	ansMeasration; 
		AnswerPacket	ansMeasrationP;
		/// <summary>
		/// Countdown in GetValue polls until the next status query or set-output attempt.
		/// CountInitStatus reloads it from StatusTimerPar, or with 10.
		/// </summary>
		int				timer;

		/// <summary>
		/// Countdowns in GetValue polls until the next energy or power measurement query, loaded
		/// from MinTimeParE or MinTimeParP.
		/// </summary>
		Int32 _TimerloopMeasurementE;
		Int32 _TimerloopMeasurementP;

		/// <summary>
		/// Tick stamps (DateTime.UtcNow.Ticks, 100 ns units) of the last power, energy and status
		/// responses. Zero means no such response since Initialize.
		/// </summary>
		Int64 lastPowerTime;
		Int64 lastEnergyTime;
		Int64 lastGetValueTime;
		/// <summary>
		/// Allowed status silence in ticks: 2.1 times the StatusTimerPar value, truncated to whole
		/// seconds. For example, 10 gives 21 s, which is 210000000 ticks.
		/// </summary>
		Int64 deltaTimeStatus;
		/// <summary>
		/// Allowed energy or power silence in ticks. Zero switches that timeout check off in
		/// GetValueResultInfo.
		/// </summary>
		Int64 queueTimeMeasureE;
		Int64 queueTimeMeasureP;
		/// <summary>
		/// Tick stamp of the first GetValueResultInfo call after Initialize. Timeout reports are
		/// held back for 10 s after it.
		/// </summary>
		Int64 _lastAction;

		/// <summary>
		/// Is true when every input that has a value is matched by an equal output.
		/// CountActualValues recomputes it at the start of each GetValue.
		/// </summary>
		Boolean isActualStatus;
		EnoceanPortMfc port;

		/// <summary>
		/// Starts from one channel with local control, status auto-reporting and energy measurement
		/// on, then the switch turns capabilities on or off per device type.
		/// </summary>
		public SwitchDimmerParser_D201(DeviceTypes deviceType, EnoceanPortMfc enoPort)
			: base(FunctionTypes.SwitchDimmer_01) {

			port					= enoPort;
			this.deviceType			= deviceType;
			channels				= 1;
			showInputChannel		= false;
			localControl			= true;
			statusAutoReporting		= true;
			energyMeasurement		= true;

			switch (deviceType) {
				case DeviceTypes.PowerSensor_05:
					dimming						= true;
					dimmConf					= true;
					defaulStateConfig			= true;
					errorReport					= true;
					localConConf				= true;
					taughtinConf				= true;
					uiMode						= true;
					overCurrent					= true;
					overCurrentConf				= true;
					measureAutoscale			= true;
					measureConf					= true;
					powerMeasurement			= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_00:
					measureRollover				= true;
					break;
				case DeviceTypes.PowerSensor_01:
					energyMeasurement			= false;
					break;
				case DeviceTypes.PowerSensor_02:
					dimming						= true;
					measureRollover				= true;
					break;
				case DeviceTypes.PowerSensor_03:
					dimming						= true;
					energyMeasurement			= false;
					break;
				case DeviceTypes.PowerSensor_04:
					dimming						= true;
					dimmConf					= true;
					localConConf				= true;
					taughtinConf				= true;
					overCurrent					= true;
					powerMeasurement			= true;
					measureAutoscale			= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_06:
					localControl				= false;
					measureRollover				= true;
					break;
				case DeviceTypes.PowerSensor_07:
					localControl				= false;
					energyMeasurement			= false;
					break;
				case DeviceTypes.PowerSensor_08:
					localConConf				= true;
					taughtinConf				= true;
					uiMode						= true;
					overCurrent					= true;
					overCurrentConf				= true;
					powerMeasurement			= true;
					measureAutoscale			= true;
					measureConf					= true;
					defaulStateConfig			= true;
					errorReport					= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_09:
					dimming						= true;
					dimmConf					= true;
					taughtinConf				= true;
					overCurrent					= true;
					powerMeasurement			= true;
					measureAutoscale			= true;
					measureConf					= true;
					defaulStateConfig			= true;
					errorReport					= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_PSC:
					powerMeasurement			= true;
					localConConf				= true;
					taughtinConf				= true;
					measureAutoscale			= true;
					measureConf					= true;
					defaulStateConfig			= true;
					errorReport					= false;
					dimming						= false;
					dimmConf					= false;
					overCurrent					= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_0A:
					localConConf				= true;
					taughtinConf				= true;
					uiMode						= true;
					energyMeasurement			= false;
					defaulStateConfig			= true;
					powerFailure				= true;
					break;
				case DeviceTypes.PowerSensor_0B:
					localConConf				= true;
					taughtinConf				= true;
					uiMode						= true;
					powerMeasurement			= true;
					measureRollover				= true;
					measureConf					= true;
					defaulStateConfig			= true;
					powerFailure				= true;
					measureAutoReporting		= true;
					break;
				case DeviceTypes.PowerSensor_10:
					measureRollover				= true;
					channels					= 2;
					break;
				case DeviceTypes.PowerSensor_11:
					energyMeasurement			= false;
					channels					= 2;
					break;
			}
			;
			// packetLength counts connectors per channel: 2 for the value input and output, plus
			// one for each per-channel capability below. t counts the parameter connectors implied
			// by the configuration capabilities.
			int packetLength				= 2;
			int t							= 0;
			if (!statusAutoReporting)			t++;
			if(taughtinConf)					t++;
			// Dimming configuration accounts for three connectors.
			if (dimmConf)						{ t++; t++; t++; }
			if (overCurrentConf)				t++;
			if (overCurrent)					t++;
			if (localConConf)					t++;
			if (uiMode)							t++;
			if (powerFailure)					t++;
			if (defaulStateConfig)				t++;
			// With measurement configuration, energy adds four connectors with auto-reporting or
			// two without, and power adds three or one.
			if (measureConf) {
				if(energyMeasurement) {
					if (measureAutoReporting)	{ t++; t++; t++; t++; } else 
												{ t++; t++; }
				}
				if (powerMeasurement) {
					if (measureAutoReporting)	{ t++; t++; t++; } else 
												{ t++; }
				}
			}
			// The extra slot for the all-channels address exists only when ShowInputChannel is
			// set.
			int num							=Channels;
			if (ShowInputChannel)				num	= Channels + 1;
			ValueInp						= new PortConnector[num];
			ValueOut						= new PortConnector[num];

			if (ShowInputChannel)				t++;

			// With ShowInputChannel set, the mode of the all-channels slot adds one more parameter
			// connector.
			if (dimming)						{ packetLength++; ModusPar = new PortConnector[num]; if(ShowInputChannel							)t++; }  
			if (energyMeasurement)				{ packetLength++; EnergyOut = new PortConnector[num]; }
			if (powerMeasurement)				{ packetLength++; PowerOut = new PortConnector[num]; }
			if (overCurrent)					{ packetLength++; OverCurrentOut = new PortConnector[num]; }
			if (errorReport)					{ packetLength++; ErrorOut = new PortConnector[num]; }
			if (powerFailure)					{ packetLength++; PowerFailureOut = new PortConnector[num]; }
			

			// Example: PowerSensor_00 has t 0 and packetLength 3 (input, output, energy), which
			// gives 0 + 3 * 1 - 1 = 2. Initialize comes last because it needs the flags and arrays
			// set above.
			SetConnectorCount((ushort)(t + packetLength * Channels - 1));
			Initialize();
		}

		#region properties

		/// <summary>
		/// 0x00..0xFF
		/// </summary>
		public override Byte DeviceType { 
			get { return (Byte)deviceType; } 
		}

		/// <summary>
		/// 1..31
		/// </summary>
		public UInt16 Channels			{ 
			get { return channels; } 
		}
		void SetChannels(UInt16 value) { 
			this.channels	= value; 
		}
		public UInt16 ConnectorCount	{ 
			get { return connectorCount; } 
		}
		void SetConnectorCount(UInt16 value) { 
			this.connectorCount	= value; 
		}
		public Boolean LocalControl		{ 
			get { return localControl; } 
		}
		void SetLocalControl(Boolean value) { 
			this.localControl	= value; 
		}

		public Boolean EnergyMeasurement	{ 
			get { return energyMeasurement; } 
		}
		void SetEnergyMeasurement(Boolean value) { 
			this.energyMeasurement	= value; 
		}
		public Boolean PowerMeasurement	{ 
			get { return powerMeasurement; } 
		}
		void SetPowerMeasurement(Boolean value) { 
			this.powerMeasurement	= value; 
		}
		
		
		public Boolean Dimming			{ 
			get { return dimming; } 
		}
		void SetDimming(Boolean value) { 
			this.dimming	= value; 
		}
		public Boolean DimmConf			{ 
			get { return dimmConf; } 
		}
		void SetDimmConf(Boolean value) { 
			this.dimmConf	= value; 
		}
		public Boolean LocalConConf		{ 
			get { return localConConf; } 
		}
		void SetLocalConConf(Boolean value) { 
			this.localConConf	= value; 
		}
		public Boolean TaughtinConf		{ 
			get { return taughtinConf; } 
		}
		void SetTaughtinConf(Boolean value) { 
			this.taughtinConf	= value; 
		}
		public Boolean UiMode			{ 
			get { return uiMode; } 
		}
		void SetUiMode(Boolean value) { 
			this.uiMode	= value; 
		}
		public Boolean OverCurrent		{ 
			get { return overCurrent; } 
		}
		void SetOverCurrent(Boolean value) { 
			this.overCurrent	= value; 
		}
		public Boolean OverCurrentConf	{ 
			get { return overCurrentConf; } 
		}
		void SetOverCurrentConf(Boolean value) { 
			this.overCurrentConf	= value; 
		}
		public Boolean MeasureRollover	{ 
			get { return measureRollover; } 
		}
		void SetMeasureRollover(Boolean value) { 
			this.measureRollover	= value; 
		}
		public Boolean MeasureAutoscale	{ 
			get { return measureAutoscale; }
		}
		void SetMeasureAutoscale(Boolean value)	{
			measureAutoscale	= value;
		}
		public Boolean MeasureConf		{ 
			get { return measureConf; } 
		}
		void SetMeasureConf(Boolean value) { 
			this.measureConf	= value;
		}
		public Boolean DefaulStateConfig { 
			get { return defaulStateConfig; } 
		}
		void SetDefaulStateConfig(Boolean value) {
			this.defaulStateConfig = value; 
		}
		public Boolean ErrorReport		{ 
			get { return errorReport; } 
		}
		void SetErrorReport(Boolean value) { 
			this.errorReport	= value; 
		}
		public Boolean PowerFailure		{ 
			get { return powerFailure; } 
		}
		void SetPowerFailure(Boolean value) { 
			this.powerFailure	= value; 
		}
		public Boolean MeasureAutoReporting { 
			get { return measureAutoReporting; }
		}
		void SetMeasureAutoReporting(Boolean value) { 
			this.measureAutoReporting = value; 
		}
		public Boolean GetValueInterval	{ 
			get { return getValueInterval; }
		}
		void SetGetValueInterval(Boolean value) {
			this.getValueInterval = value;
		}

		public Boolean ShowInputChannel	{ 
			get { return showInputChannel; } 
		}
		void SetShowInputChannel(Boolean value) { 
			this.showInputChannel = value; 
		}
		public Boolean StatusAutoReporting { 
			get { return statusAutoReporting; } 
		}
		void SetStatusAutoReporting(Boolean value) { 
			this.statusAutoReporting = value; 
		}

		public Boolean IsParsing { 
			get { return isParsing; } 
		}

		#endregion

		public EnoceanPortMfc Port { 
			get { return port; } 
		}

		/// <summary>
		/// Reloads the poll countdowns and timeouts from the parameters and queues fresh
		/// configuration and measurement packets. It zeroes the response stamps so timeout checks
		/// wait for a first response, and resets every output that holds a value to no value.
		/// </summary>
		public override void Initialize() {
			CountInitMeasurementE();
			CountInitMeasurementP();
			CountInitStatus();

			ansConfig		= CreatePacketConfigurationCmd();
			ansMeasration	= CreatePacketMeasurementCmd(false);
			ansMeasrationP	= CreatePacketMeasurementCmd(true);

			lastGetValueTime	= 0;
			lastPowerTime		= 0;
			lastEnergyTime		= 0;

			// Overrides the value CountInitStatus just loaded, so the first GetValue that enters
			// the status branch acts at once.
			timer				= 1;

			_lastAction			= 0;

			InitConnectorValues(ValueOut);
			InitConnectorValues(EnergyOut);
			InitConnectorValues(PowerOut);
			InitConnectorValues(OverCurrentOut);
			InitConnectorValues(ErrorOut);
			InitConnectorValues(PowerFailureOut);
		}

		/// <summary>
		/// Skips null arrays, empty arrays and null entries. Only connectors that currently hold a
		/// value are reset.
		/// </summary>
		static void InitConnectorValues(PortConnector[] connectors) {

			if (connectors == null ||  connectors.Length < 1) {
				return;
			}

			for (int i = 0; i < connectors.Length; i++) {
				PortConnector portConnector = connectors[i];
				if (portConnector != null && portConnector.Value.HasValue) {
					portConnector.Value = (DoubleN)NullReasons.None;
				}
			}

		}

		/// <summary>
		/// Maps the raw all-channels address 0x1F to index Channels. Any other raw value is used as
		/// the index unchanged, so with 2 channels, 0x1F gives 2 and 1 gives 1.
		/// </summary>
		int GetChannel(Byte raw) {
			if (raw == 0x1F)
				return Channels;

			return raw;
		}

		/// <summary>
		/// Inverse of the raw mapping: index Channels becomes 0x1F and every other index is sent as
		/// is.
		/// </summary>
		Byte GetChannel(int c) {
			if (c == Channels) { 
				return 0x1F;
			}
			return (Byte)c;
		}

		/// <summary>
		/// Create packet to query the device status
		/// </summary>
		/// <returns>Answer-Packet</returns>
		AnswerPacket CreateQueryPacket() {
			// Returns null instead of throwing if building fails, and GetValue then sends nothing
			// on that poll.
			try {
				AnswerPacketVLD answer = new AnswerPacketVLD(2);
				answer.UserData[0]	= 0X03;	// Status query
				answer.UserData[1]	= 0X1E;	// Bitmask 11111
				return answer;
			} catch (Exception exc) {
				LogMfc.DebugExc("CreateAnswerPacket[Q]", exc);
				return null;
			}
		}

		/// <summary>
		/// Bit 5 of the second byte selects power when set and energy when clear, the same position
		/// CreatePacketMeasurementCmd uses.
		/// </summary>
		AnswerPacket CreateMeasurementQueryPacket(Boolean isMeasurementP) {
			try {
				AnswerPacketVLD answer = new AnswerPacketVLD(2);
				answer.UserData[0]	= 0X06;	// Measurement query
				answer.UserData[1]	= 0X1E;	// Bitmask 11111
				answer.UserData[1]	= Bits.SetBit(answer.UserData[1], 5,  isMeasurementP);
				return answer;
			} catch (Exception exc) {
				LogMfc.DebugExc("CreateAnswerPacket[Q]", exc);
				return null;
			}
		}
		/// <summary>
		/// CreateMeasurementPacket
		/// </summary>
		/// <param name="isMeasurementP">true for power, false for energy</param>
		/// <returns>Answer-Packet</returns>
		AnswerPacket CreatePacketMeasurementCmd(Boolean isMeasurementP) {
			// Returns null when measurement configuration is not supported or the requested kind
			// of measurement is absent. GetValue treats null as nothing queued.
			if (!MeasureConf)
				return null;
			Byte tmp;
			DoubleN tmpV;

			PortConnector resetPar;
			PortConnector deltaPar;
			PortConnector maxTimePar;
			PortConnector minTimePar;
			// Power has no reset parameter, so resetPar stays null and bit 6 is never set for it.
			if (isMeasurementP) {
				if (!PowerMeasurement)
					return null;
				resetPar	= null;
				deltaPar	= MeasurementDeltaParP;
				maxTimePar	= MaxTimeParP;
				minTimePar	= MinTimeParP;
			} else {
				if (!EnergyMeasurement)
					return null;
				resetPar	= ResetMeasurementParE;
				deltaPar	= MeasurementDeltaParE;
				maxTimePar	= MaxTimeParE;
				minTimePar	= MinTimeParE;
			}
			try {
				AnswerPacketVLD answer	= new AnswerPacketVLD(6);
				answer.UserData[0]		= 0X05;// Set Measurement
				tmp					= 0X1E;// Bitmask 11111

				tmp					= Bits.SetBit(tmp, 5, isMeasurementP);
				// Bit 7 is always set. Bit 6 is set only when the reset parameter is above zero,
				// and that parameter is then put back to its Min so the reset goes out once.
				tmp					= Bits.SetBit(tmp, 7, true);
				if (resetPar != null) {
					tmpV = resetPar.Value;
					if (tmpV.HasValueGT0) {
						tmp					= Bits.SetBit(tmp, 6, true);
						resetPar.Value = resetPar.Min;
					}
				}
				answer.UserData[1]		= tmp;

				int delta = 0;
				if (deltaPar != null) {
					tmpV = deltaPar.Value;
					if (tmpV.HasValueGT0) { 
						tmpV	= deltaPar.Value;
						delta = (int)tmpV.Value;
					}
				}
				// The delta's low nibble goes into the high nibble of byte 2 and the remaining
				// bits into byte 3, while byte 2's low bits carry 3 for power or 2 for energy.
				// Example: delta 300 (0x12C) gives byte 2 = 0xC2 for energy and byte 3 = 0x12.
				int dd=delta & 15; dd <<= 4; delta >>= 4;
				int temp				= dd;
				if (isMeasurementP) temp += 0X03; else temp += 0X02;
				answer.UserData[2]		= (Byte)temp;
				answer.UserData[3]		= (Byte)delta;

				// The maximum time is sent divided by ten (600 becomes 60) and the minimum as is,
				// both cast straight to a byte. 0xFF stays when a parameter is missing or not
				// above zero.
				Byte tMaxV = 0XFF;
				if (maxTimePar != null) {
					tmpV = maxTimePar.Value;
					if (tmpV.HasValueGT0) {
						tmpV	= maxTimePar.Value;
						tMaxV	= (Byte)(tmpV.Value / 10);
					}
				}
				answer.UserData[4]		= tMaxV;

				Byte tMinV = 0XFF;
				if (minTimePar != null) {
					tmpV = minTimePar.Value;
					if (tmpV.HasValueGT0) {
						tmpV	= minTimePar.Value;
						tMinV	= (Byte)tmpV.Value;
					}
				}
				answer.UserData[5]		= tMinV;
				return answer;
			} catch (Exception exc) {
				LogMfc.DebugExc("CreateMeasurementPacket[Cmd]", exc);
				return null;
			}
		}

		/// <summary>
		/// Byte 0 holds 0x02 plus bit 7 for taught-in devices. Byte 1 adds the over-current and
		/// local-control bits to a 0x1E base. Byte 2 and the low nibble of byte 3 carry the three
		/// timers, and byte 3 also holds the default state and the UI-mode and power-failure bits.
		/// </summary>
		AnswerPacket CreatePacketConfigurationCmd() {
			try {
				int tempI;
				Byte tmp;
				DoubleN tmpV;
				AnswerPacketVLD answer			= new AnswerPacketVLD(4);
					
				tmp								= 0x02;

				if (TaughtinConf && TaughtInDevicesPar != null) {
					tmpV = TaughtInDevicesPar.Value;
					if (tmpV.HasValueGT0) {
						tmp						= Bits.SetBit(tmp, 7, true);
					}
				}
				answer.UserData[0]				= tmp;

				tmp								= 0x1E;// Bitmask 11111
				if (OverCurrentConf && OverCurrentShutDownPar != null) {
					tmpV = OverCurrentShutDownPar.Value;
					if (tmpV.HasValueGT0) {
						tmp						= Bits.SetBit(tmp, 7, true);
					}
				}
				if (OverCurrent && ResetOverCurrentShutdownPar != null) {
					tmpV = ResetOverCurrentShutdownPar.Value;
					if (tmpV.HasValueGT0) {
						tmp						= Bits.SetBit(tmp, 6, true);
						// Puts the reset parameter back to its Min so the over-current reset is
						// sent once.
						ResetOverCurrentShutdownPar.Value	= ResetOverCurrentShutdownPar.Min;
					}
				}
				if (LocalConConf && LocalControlConfigPar != null) {
					tmpV = LocalControlConfigPar.Value;
					if (tmpV.HasValueGT0) {
						tmp						= Bits.SetBit(tmp, 5, true);
					}
				}
				answer.UserData[1]				= tmp;

				Byte tt1 = (Byte)GetTimerValue(Timer1Par);
				Byte tt2 = (Byte)GetTimerValue(Timer2Par);
				Byte tt3 = (Byte)GetTimerValue(Timer3Par);

				// Three compare-swaps leave tt1 <= tt2 <= tt3 in any input order. Example: 9, 3, 5
				// becomes 3, 5, 9, so byte 2 is 0x59 and tt1 = 3 goes into byte 3.
				sort(ref tt1, ref tt2);
				if (sort(ref tt2, ref tt3))//flip12
					sort(ref tt1, ref tt2);

				answer.UserData[2]				= (Byte)((tt2 << 4) + tt3);

				tempI							= 0;
				if (DefaulStateConfig && DefaultStatePar!=null) {
					tmpV = DefaultStatePar.Value;
					if (tmpV.HasValueGT0) {
						tmpV						= DefaultStatePar.Value;
						// A default state of 0..3 lands in bits 4..5, beside tt1 in bits 0..3 and
						// below the UI-mode (7) and power-failure (6) bits.
						tempI						= (int)(tmpV.Value) << 4;
					}
				}	
				tempI							+= tt1;
				if (UiMode && UiModePar!=null) {
					tmpV = UiModePar.Value;
					if (tmpV.HasValueGT0) {
						tempI						= Bits.SetBit((Byte)tempI, 7, true);
					}
				}	
				if (PowerFailure && PowerFailureDetectionPar!=null ) {
					tmpV = PowerFailureDetectionPar.Value;
					if (tmpV.HasValueGT0) {
						tempI						= Bits.SetBit((Byte)tempI, 6, true);
					}
				}
				answer.UserData[3]				= (Byte)tempI;

				return answer;
			} catch (Exception exc) {
				LogMfc.DebugExc("CreateConfigurationPacket[Cmd]", exc);
				return null;
			}
		}

		/// <summary>
		/// Orders two bytes in place and returns true only when it swapped them.
		/// </summary>
		static Boolean sort(ref Byte b1, ref Byte b2) {
			if (b1 > b2) {
				Byte temp	= b2;
				b2			= b1;
				b1			= temp;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Scales the timer parameter to 0..15; 0 when it has no value above zero.
		/// </summary>
		/// <param name="port"></param>
		/// <returns></returns>
		int GetTimerValue(PortConnector port) {
			int res	= 0;
			if (port != null) {
				if (port.Value.HasValueGT0) {
					res	= (int)(MathMfc.RangeValue(port.Value.Value, 0, 15, port.Min, port.Max, 0));
				}
			}
			return res;
		}
		
		/// <summary>
		/// CreateAnswerPacket for in and out
		/// </summary>
		/// <param name="index"></param>
		/// <returns>Answer-Packet</returns>
		AnswerPacket CreatePacketSetOutputCmd(int index) {
			// Returns null when the input has no value. The second byte puts the mode's low three
			// bits in bits 5..7 and the channel address below them; for example, mode 2 on channel
			// 1 gives (2 << 5) + 1 = 0x41.
			PortConnector con = ValueInp[index];

			if (con == null || con.Value.HasValue == false) {
				return null;
			}

			try {
				AnswerPacketVLD answer	= new AnswerPacketVLD(3);
				answer.UserData[0]		= 0x01; // Set Output Command

				PortConnector comPort;
				
				int modus = 0;
				if (Dimming) {
					comPort = ModusPar[index];
					if (comPort != null && comPort.Value.HasValue) {
						modus		= (int)(comPort.Value.Value);
					}
				}
				answer.UserData[1]		= (Byte)(((modus & 0x07) << 5) + GetChannel(index));

				if (Dimming) {
					// A dimmer gets the value scaled to 0..100. A switch gets 100 for any value
					// above zero and 0 otherwise.
					answer.UserData[2]	= (Byte)MathMfc.RangeValue(con.Value.Value, 0, 100, con.Min, con.Max, 0);
				} else {
					answer.UserData[2]	= (Byte)(con.Value.HasValueGT0 ? 100 : 0);
				}

				return answer;
			} catch (Exception exc) {
				LogMfc.DebugExc("CreateAnswerPacket[In]", exc);
				return null;
			}
		}

			
		/// <summary>
		/// Set parameter and measurement results
		/// </summary>
		/// <param name="radioPacketVLD"></param>
		/// <returns></returns>

		public override AnswerPacket ParsePacket(IParseDataVLD radioPacketVLD) {
			// Stays true for the whole parse. The finally block clears it even after an early
			// return.
			isParsing					= true;
			try {
				// Codes outside Commands drop the packet.
				Commands command		= (Commands)(Bits.Get4pos0(radioPacketVLD.UserData[0]));
				if (!Enum.IsDefined(typeof(Commands), command))
					return null;
				// A measurement response needs at least six bytes: the command, the unit and
				// channel byte, and the value that GetUintMsbFirst reads from byte 2 on.
				if (command == Commands.MeasurementResponse && radioPacketVLD.UserData.Length		>= 6) {
					Byte b0					= radioPacketVLD.UserData[1];
					MeasurementUnits
							measurementUnit	= (MeasurementUnits)(Bits.Get3pos7(b0));
					int channel				= 0;
					// Single-channel devices always use index 0 and ignore the channel field.
					if (Channels > 1)
						channel				= GetChannel(Bits.Get5pos4(b0));
					// A channel index beyond the output arrays drops the packet rather than
					// throwing.
					if (channel >= ValueOut.Length)
						return null;

					Double valueCurrent		= Bits.GetUintMsbFirst(radioPacketVLD.UserData, 2);

					MeasurementUnits
							newUnit			= MeasurementUnits.KiloWattHour;
					Boolean isPower			= false;
					// Stamps the arrival time that GetValueResultInfo compares against the power
					// or energy timeout.
					if (measurementUnit == MeasurementUnits.Watt || measurementUnit == MeasurementUnits.KiloWatt) {
						newUnit				= MeasurementUnits.Watt;
						isPower				= true;
						lastPowerTime		= DateTime.UtcNow.Ticks;
					} else {
						lastEnergyTime		= DateTime.UtcNow.Ticks;
					}

					// Example: 1500 Wh gives scale 3600, then 3600 / 3600000 = 0.001, so 1.5 kWh.
					// 2 kW gives scale 1000 and 2000 W. An unchanged unit skips scaling.
					if (newUnit != measurementUnit) {
						Double scale		= 1;
						switch (measurementUnit) {
							case MeasurementUnits.KiloWatt:
								scale		= 1000d;
								break;
							case MeasurementUnits.WattHour:
								scale		= 3600d;
								break;
							case MeasurementUnits.KiloWattHour:
								scale		= 1000d * 3600d;
								break;
							case MeasurementUnits.WattSec:
								break;
						}
						;
						switch (newUnit) {
							case MeasurementUnits.KiloWatt:
								scale		= scale / 1000d;
								break;
							case MeasurementUnits.WattHour:
								scale		= scale / 3600d;
								break;
							case MeasurementUnits.KiloWattHour:
								scale		= scale / (1000d * 3600d);
								break;
							case MeasurementUnits.WattSec:
								break;
						}
						;
						if (scale != 1)
							valueCurrent	= valueCurrent * scale;
					}
					if (isPower) {
						// Rounded to the connector's own decimal places.
						PowerOut[channel].Value	= Math.Round(valueCurrent, (int)PowerOut[channel].DecimalPlaces);
					} else {
						EnergyOut[channel].Value = Math.Round(valueCurrent, (int)EnergyOut[channel].DecimalPlaces);
					}

				} else if (command == Commands.StatusResponse && radioPacketVLD.UserData.Length >= 3) {
					// Stamps the status response that GetValue and GetValueResultInfo measure
					// freshness against.
					lastGetValueTime		= DateTime.UtcNow.Ticks;

					Byte b0				= radioPacketVLD.UserData[1];
					Boolean ovCurrent	= Bits.IsBitSet(b0, 7);
					ErrorLevels errLevel	= (ErrorLevels)Bits.Get2pos6(b0);

					int channel			= 0;
					if (Channels > 1)
						channel			= GetChannel(Bits.Get5pos4(b0));
					if (channel >= ValueOut.Length)
						return null;

					Byte b1				= radioPacketVLD.UserData[2];
					
					Byte hexValue		= Bits.Get7Pos6(b1);
					
					// Values above 100 leave ValueOut untouched. A switch maps 0 to Min and any
					// other value to Max.
					if (hexValue <= 100) {
						if (Dimming) {
							ValueOut[channel].Value		= hexValue;
						} else {
							ValueOut[channel].Value		= hexValue == 0 ? ValueOut[channel].Min : ValueOut[channel].Max; ;
						}
					}
					if (ErrorReport)
						ErrorOut[channel].Value		= (Byte)errLevel;
					if (OverCurrent)
						OverCurrentOut[channel].Value= ovCurrent ? OverCurrentOut[channel].Max : OverCurrentOut[channel].Min;
				}
			} finally {
				isParsing		= false;
			}
			// Parsing never produces a reply packet.
			return null;
		}

		/// <summary>
		/// Recomputes isActualStatus first. The status countdown runs when auto-reporting is off or
		/// the outputs don't match, and on expiry it sends a query or a set-output command.
		/// Otherwise, once the status matches and a response has arrived, queued packets go out in
		/// the order configuration, energy, power, followed by measurement queries.
		/// </summary>
		public ResultInfo GetValue(EnoceanPortConnector connector, out AnswerPacket answer) {
			answer							= null;

			CountActualValues();
			
			if (!StatusAutoReporting || !isActualStatus) {
				timer--;
				// every xx timer samples, we check the device state, for a state change,
				if (timer < 1) {
					CountInitStatus();

					// After a reload to 1, the timer is raised by one for each measurement
					// countdown that also stands at 1.
					if (timer == 1 && EnergyMeasurement) {
						if (_TimerloopMeasurementE == 1)
							timer++;
						if (PowerMeasurement && _TimerloopMeasurementP == 1) 
							timer++; 
					}
					if (isActualStatus) {
						answer					= CreateQueryPacket();
					} else if (lastGetValueTime <= 0 || DateTime.UtcNow.Ticks < lastGetValueTime + deltaTimeStatus) {
						for (int i = 0; i < ValueInp.Length; i++) {
							if (ValueInp[i].Value.HasValue) {
								if (ValueOut[i].Value.HasValue && ValueOut[i].Value.Value == ValueInp[i].Value.Value) {
									continue;
								}
								// Caps the countdown so a resend that did not take effect is
								// retried within five polls.
								if (timer > 5)
									timer		= 5;
								answer			= CreatePacketSetOutputCmd(i);
								break;
							}
						}
					} else {
						answer					= CreateQueryPacket();
					}
					return GetValueResultInfo();
				}
			}
			if (isActualStatus && lastGetValueTime>0) {
				if (ansConfig != null) {
					answer					= ansConfig;
					ansConfig				= null;
					return GetValueResultInfo();
				} else if (ansMeasration != null) {
					answer					= ansMeasration;
					ansMeasration			= null;
					return GetValueResultInfo();
				} else if (ansMeasrationP != null) {
					answer					= ansMeasrationP;
					ansMeasrationP			= null;
					return GetValueResultInfo();
				}

				// Measurement queries are polled only without auto-reporting. The power countdown
				// advances only on polls where the energy countdown does not expire.
				if (EnergyMeasurement && !MeasureAutoReporting) {
					_TimerloopMeasurementE--;
					if (_TimerloopMeasurementE < 1) {
						CountInitMeasurementE();
						// Pushes energy back by one poll when both countdowns would expire
						// together.
						if (_TimerloopMeasurementE == 1 && PowerMeasurement && _TimerloopMeasurementP == 1)
							_TimerloopMeasurementE++; 

						answer				= CreateMeasurementQueryPacket(false);
						return GetValueResultInfo();
					} else if (PowerMeasurement) {
						_TimerloopMeasurementP--;
						if (_TimerloopMeasurementP < 1) {
							CountInitMeasurementP();

							answer			= CreateMeasurementQueryPacket(true);
							return GetValueResultInfo();
						}
					}
				}
			}

			return GetValueResultInfo();
		}

		/// <summary>
		/// Clears isActualStatus at the first input whose output has no value or a different value.
		/// Inputs without a value are ignored, and ValueInp and ValueOut share indexes.
		/// </summary>
		void CountActualValues() {
			for (int i = 0; i < ValueInp.Length; i++) {
				if (ValueInp[i].Value.HasValue) {
					if (ValueOut[i].Value.HasValue && ValueOut[i].Value.Value == ValueInp[i].Value.Value) {
						continue;
					}
					isActualStatus = false;
					return;
				}
			}
			isActualStatus = true;

		}

		/// <summary>
		/// A timeout is reported only when the outputs don't match, more than 10 s (100000000
		/// ticks) have passed since the first call, and a status response has ever arrived.
		/// </summary>
		ResultInfo GetValueResultInfo() {
			ResultInfo	res = ResultInfo.OK;
			Boolean			isOk		= true;
			Int64			now			= DateTime.UtcNow.Ticks;
			if(_lastAction == 0) {
				_lastAction	= now;
			}
			if (!isActualStatus && _lastAction>0 && (_lastAction + 100000000L < now) && lastGetValueTime > 0) {
				if (lastGetValueTime + deltaTimeStatus < now) {
					res			= new ResultInfo(SystemMessageId.PortDeviceGetValueFailedTimeOutStatus, new string[] { (deltaTimeStatus / 10000000).ToString() + " sek.", "" }, true);
					isOk		= false;
				} else if (queueTimeMeasureE > 0 && (lastEnergyTime + queueTimeMeasureE) < now) {
					res			= new ResultInfo(SystemMessageId.PortDeviceGetValueFailedTimeOutStatus, new string[] { (queueTimeMeasureE / 10000000).ToString() + " sek.", "" }, true);
					// A late energy or power measurement adds a timeout message, but it marks the
					// read as failed only when auto-reporting is off.
					isOk		= MeasureAutoReporting;
				} else if (queueTimeMeasureP > 0 && (lastPowerTime + queueTimeMeasureP) < now) {
					res			= new ResultInfo(SystemMessageId.PortDeviceGetValueFailedTimeOutStatus, new string[] { (queueTimeMeasureP / 10000000).ToString() + " sek.", "" }, true);
					isOk		= MeasureAutoReporting;
				}
				if (!isOk) {
					res			= ResultInfo.Add(res, new ResultInfo(SystemMessageId.PortGetValueFailed, new string[] { Port.PortName }, true));
				}
			}
			return res;
		}

		/// <summary>
		/// Create a packet to set a value of the enocean device.
		/// </summary>
		/// <param name="connector"></param>
		/// <param name="answer"></param>
		/// <returns></returns>
		public ResultInfo SetValue(EnoceanPortConnector connector, out AnswerPacket answer) {
			// An input change builds a set-output packet at once and pulls a timer above 5 down to
			// 2. Among parameters, the status timer reloads the countdown and measurement
			// parameters rebuild their queued packet. Any parameter not matched falls through and
			// rebuilds the configuration packet.
			answer							= null;

			if (connector.IsInput) {
				for (int i = 0; i < ValueInp.Length; i++) {
					if (connector == ValueInp[i]) {
						if (timer > 5)
							timer			= 2;
						answer				= CreatePacketSetOutputCmd(i);
						return GetValueResultInfo();
					}
				}
			} else if (connector.IsParameter) {
				isParsing = true;
				try {
					if (connector == StatusTimerPar) {
						CountInitStatus();
						return GetValueResultInfo();
					} else if (MeasureConf && EnergyMeasurement) {
						if (connector == ResetMeasurementParE || connector == MeasurementDeltaParE ||
							connector == MaxTimeParE || connector == MinTimeParE) {
							// Only the time parameters change the poll countdown and timeout, so
							// they are reloaded before the packet is rebuilt.
							if (connector == MinTimeParE || connector == MaxTimeParE)
								CountInitMeasurementE();

							ansMeasration = CreatePacketMeasurementCmd(false);
							return GetValueResultInfo();
						} else if (PowerMeasurement) {
							if (connector == MeasurementDeltaParP || connector == MaxTimeParP || connector == MinTimeParP) {
								if (connector == MinTimeParP || connector == MaxTimeParP)
									CountInitMeasurementP();
								ansMeasrationP = CreatePacketMeasurementCmd(true);
								return GetValueResultInfo();
							}
						}
					}
				} finally {
					isParsing = false;
				}
				ansConfig = CreatePacketConfigurationCmd();
			}
			return GetValueResultInfo();
		}

		/// <summary>
		/// Loads the countdown from MinTimeParP, truncated. The timeout is 2.1 times MaxTimeParP,
		/// or MinTimeParP when there is no maximum; for example, a max of 60 gives 126 s, which is
		/// 1260000000 ticks. Without a minimum both become 0, which turns the timeout check off and
		/// lets the countdown expire on its next decrement.
		/// </summary>
		void CountInitMeasurementP() {
			if (MinTimeParP != null && MinTimeParP.Value.HasValueGT0) {
				_TimerloopMeasurementP	= (int)MinTimeParP.Value.Value;
				if (MaxTimeParP != null && MaxTimeParP.Value.HasValueGT0) {
					queueTimeMeasureP	= (Int64)(MaxTimeParP.Value.Value * 2.1d) * 10000000L;
				} else {
					queueTimeMeasureP	= (Int64)(MinTimeParP.Value.Value * 2.1d) * 10000000L;
				}
			} else {
				queueTimeMeasureP		= 0;
				_TimerloopMeasurementP	= 0;
			}
		}

		/// <summary>
		/// Same rule as the power version, applied to the energy parameters.
		/// </summary>
		void CountInitMeasurementE() {
			if (MinTimeParE != null && MinTimeParE.Value.HasValueGT0) {
				_TimerloopMeasurementE	= (int)MinTimeParE.Value.Value;
				if (MaxTimeParE != null && MaxTimeParE.Value.HasValueGT0) {
					queueTimeMeasureE	= (Int64)(MaxTimeParE.Value.Value * 2.1d) * 10000000L;
				} else {
					queueTimeMeasureE	= (Int64)(MinTimeParE.Value.Value * 2.1d) * 10000000L;
				}
			} else {
				queueTimeMeasureE		= 0;
				_TimerloopMeasurementE	= 0;
			}
		}

		/// <summary>
		/// Without a status timer value above zero, the default is 10 polls and a 21 s timeout.
		/// </summary>
		void CountInitStatus() {
			if (StatusTimerPar != null && StatusTimerPar.Value.HasValueGT0) {
				timer					= (int)StatusTimerPar.Value.Value;
				deltaTimeStatus			= (Int64)(StatusTimerPar.Value.Value * 2.1d) * 10000000L;
			} else {
				timer					= 10;
				deltaTimeStatus			= 210000000L;
			}
		}

	}
}
