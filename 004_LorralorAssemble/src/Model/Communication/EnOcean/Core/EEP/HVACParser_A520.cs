/*
 * Decodes 4BS telegrams from HVAC actuators and a thermostat input, and builds the 4BS replies
 * sent back to them. The constructor keeps the subtype and outPos, then maps every output from
 * multiOutputs by EnoceanType into one field per role. For the actuator subtypes, ParsePacket
 * writes the reported position, temperature and, for subtype 01, status values to those fields.
 * When the set-up connectors hold valid operating-mode and mode values, it returns a reply
 * assembled by the SetParams overloads and SetParamsTrieb; otherwise it returns null. For subtype
 * 12, ParsePacket only updates the position connector, and replies come from SetValue through
 * ComputeAnswerPacket.
 */
using System;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
	/// <summary>
	/// Version 2.6
	/// 4BS-Datentelegramme für A5-20-01 HVAC Components
	/// </summary>
	public class HVACParser_A520 : RadioPacket4BSParser_A5, IEnoceanSetValue
	{
		#region Enums

		public enum DeviceTypes : byte
		{
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-20-01 Stellantrieb
			/// </summary>
			PoweredActuator_01 = 0x01,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-20-01 Aktor ohne Elektronik für Elektronisches Relais
			/// </summary>
			BasicActuator_02 = 0x02,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-20-02 Aktor im Heizkörpereinsatz
			/// </summary>
			LineActuator_03 = 0x03,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-20-12 Thermostat-Eingangsgerät mit analog
			/// skaliertem Display
			/// </summary>
			TemperatureControllerInput_12 = 0x12
		}

		/// <summary>
		/// Operating mode read from connectorBetriebsart; values outside 1..4 make ParsePacket log
		/// and send no reply.
		/// </summary>
		public enum Betriebsarten : byte
		{
			HeizenPid = 0x01,
			KuehlenPid = 0x02,
			HeizenPos = 0x03,
			KuehlenPos = 0x04
		}

		/// <summary>
		/// ParsePacket builds this code from Db2: bit 2 adds 1 and bit 0 adds 2, so both bits
		/// together give 3.
		/// </summary>
		public enum ErrorCodes : byte
		{
			/// <summary>
			/// Servie durchgeführt, Handposition im erlaubten Bereich (Werksvorgabe: min..max)
			/// </summary>
			Ok = 0,
			/// <summary>
			/// Servie durchgeführt, Handposition außerhalb des erlaubten Bereichs
			/// </summary>
			AusserBereich = 1,
			/// <summary>
			/// Aktorblockade (z.B. Verklemmung / Festfahren) 
			/// </summary>
			AktorBlock = 2,
			/// <summary>
			/// Aktorblockade und Handposition außerhalb des erlaubten Bereichs
			/// </summary>
			Beides = 3,
		}

		public enum ControllerStates : byte
		{
			Automatic = 0,
			//Notlauf durch Aktor
			//Handsteuerung durch Servicetaste
			//Kindersicherung durch Elektronisches Relais
			Override = 1,
			//Master-Wert x 100%, Overide-Wert = 0 %
		}

		/// <summary>
		/// Read from connectorMode for subtype 01; the two operating modes route through
		/// SetParamsTrieb, while the three service modes only set a single Db1 flag bit.
		/// </summary>
		public enum Modes : byte
		{
			Aktiv = 0,
			Energiesparen = 1,
			ServiceInit = 2,
			ServiceAuf = 3,
			ServiceZu = 4
		}

		#endregion

		private DeviceTypes deviceType;
		/// <summary>
		/// Role fields filled by ParsePortDefinition01; one left null throws when a ParsePacket or
		/// reply path of the subtype dereferences it, e.g. subtype 01 reads the battery, handle
		/// position and error outputs unchecked.
		/// </summary>
		private PortConnector connectorBetriebsart;
		private PortConnector connectorMode;
		private PortConnector connectorAkt;
		private PortConnector connectorTempIn;
		private PortConnector connectorRoomTemp;
		private PortConnector connectorTemp;
		private PortConnector connectorTempOut;
		private PortConnector connectorBatteryLevel;
		private PortConnector connectorHandlePosition;
		private PortConnector connectorErrorCodes;

		#region Constructors and Destructors

		/// <summary>
		/// outPos is stored as connectorTemp and written on every telegram of types 01 to 03.
		/// multiOutputs is mapped for types 01, 02, 03 and 12.
		/// </summary>
		public HVACParser_A520( DeviceTypes deviceType, PortConnector outPos, PortConnector[] multiOutputs )
			: base( FunctionTypes.HVAC_20 )
		{
			this.deviceType = deviceType;
			this.connectorTemp = outPos; //falls nicht vorhanden, Dummy-Connector im Builder anlegen

			// Subtype 12 maps its outputs with the same routine as the actuators; other subtype
			// values map nothing.
			switch( deviceType )
			{
				case DeviceTypes.PoweredActuator_01:
				case DeviceTypes.BasicActuator_02:
				case DeviceTypes.LineActuator_03:
					ParsePortDefinition01( multiOutputs );
					break;

				case DeviceTypes.TemperatureControllerInput_12:
					ParsePortDefinition01( multiOutputs );
					break;
			}
		}

		private void ParsePortDefinition01( PortConnector[] outputs )
		{
			for( int i = 0; i < outputs.Length; i++ )
			{
				// Each element must be an EnoceanPortConnector or the EnoceanType read throws;
				// later outputs of the same type replace earlier ones.
				EnoceanPortConnector connector = outputs[i] as EnoceanPortConnector;

				switch( connector.EnoceanType )
				{
						//2.1
					case EnoceanPortConnectorTypes.Betriebsarten:
						connectorBetriebsart = connector;
						break;

					case EnoceanPortConnectorTypes.Modes:
						connectorMode = connector;
						break;

					case EnoceanPortConnectorTypes.Position:
						connectorAkt = connector;
						break;

					case EnoceanPortConnectorTypes.Temperature: //Dummy-Temperatur, Analog EEP0x-03-x1
						// A temperature output is told apart only by direction: the input feeds
						// the setpoint sent back, and the output receives the Db1 reading.
						if( connector.IsInput )
							connectorTempIn = connector;
						else
							connectorTempOut = connector;
						break;

					case EnoceanPortConnectorTypes.RoomTemperature:
						connectorRoomTemp = connector;
						break;

						//2.2
					case EnoceanPortConnectorTypes.BatteryLevels:
						connectorBatteryLevel = connector;
						break;

					case EnoceanPortConnectorTypes.HandlePositions:
						connectorHandlePosition = connector;
						break;

					case EnoceanPortConnectorTypes.ErrorCodes:
						connectorErrorCodes = connector;
						break;
				}
			}
		}

		#endregion

		#region Eigenschaften

		public override byte DeviceType
		{
			get { return (byte)deviceType; }
		}

		#endregion

		#region Methods

		public override AnswerPacket ParsePacket( IParseData4 radioPacket4BS )
		{
			AnswerPacket4BS res;

			switch( deviceType )
			{
				case DeviceTypes.PoweredActuator_01:

					// The raw Db3 byte is stored unscaled in the outPos connector, while the Db1
					// temperature is rescaled to the output connector's range.
					connectorTemp.Value = radioPacket4BS.Db3;
					connectorTempOut.Value = MathMfc.RangeValue( radioPacket4BS.Db1, connectorTempOut.Min, connectorTempOut.Max, 0, 255, (int)connectorTempOut.DecimalPlaces );
					// Battery is reduced to two states: Db2 bit 4 set gives Max, clear gives Min.
					connectorBatteryLevel.Value = ( radioPacket4BS.Db2.GetBool( 4 ) ) ? connectorBatteryLevel.Max : connectorBatteryLevel.Min;

					// Error code follows the ErrorCodes layout; the handle position is reported as
					// 2 when Db2 bit 1 is set, else 0.
					int success = 0;

					if( radioPacket4BS.Db2.GetBool( 2 ) )
						success++;

					if( radioPacket4BS.Db2.GetBool( 0 ) )
						success += 2;

					connectorErrorCodes.Value = (DoubleN)(double)success;
					connectorHandlePosition.Value = (DoubleN)( ( radioPacket4BS.Db2.GetBool( 1 ) ) ? 2 : 0 );
					// A reply needs both settings present and defined in their enums; e.g. a
					// Betriebsart of 0 only logs, and the method falls through to return null.
					if( connectorBetriebsart.Value.HasValue && connectorMode.Value.HasValue )
					{
						byte betrArt = (byte)connectorBetriebsart.Value.Value;
						byte mode = (byte)connectorMode.Value.Value;

						if( Enum.IsDefined( typeof( Betriebsarten ), betrArt ) && Enum.IsDefined( typeof( Modes ), mode ) )
						{
							Betriebsarten betrieb = (Betriebsarten)betrArt;
							Modes modus = (Modes)mode;

							// The reply uses the incoming radio type and is marked as data before
							// the mode-specific bits are written.
							res = new AnswerPacket4BS( radioPacket4BS.RadioType );
							res.IsData = true;

							switch( modus )
							{
								// Db1 bit 3 is cleared for Aktiv and set for Energiesparen before
								// SetParamsTrieb fills Db3, Db2 and bits 1 and 2, so this bit
								// survives.
								case Modes.Aktiv:
									res.Db1 = res.Db1.SetBit( 3, false );
									SetParams( radioPacket4BS, betrieb, res );
									break;

								case Modes.Energiesparen:
									res.Db1 = res.Db1.SetBit( 3, true );
									SetParams( radioPacket4BS, betrieb, res );
									break;

								// Service modes skip the setpoint logic: SetParams(int) echoes the
								// incoming bytes and, when the incoming Db2 bit 7 is set, raises
								// bit 7, 5 or 4 of Db1.
								case Modes.ServiceInit:
									SetParams( radioPacket4BS, 7, res );
									break;

								case Modes.ServiceAuf:
									SetParams( radioPacket4BS, 5, res );
									break;

								case Modes.ServiceZu:
									SetParams( radioPacket4BS, 4, res );
									break;
							}
							return res;
						}
						else
							LogMfc.Debug( "HVACParser_A520 wrong values, betrieb: " + betrArt.ToString() + ", mode: " + mode.ToString() );
					}
					else
						LogMfc.Debug( "HVACParser_A520 no betrieb Value" );
					break;

				case DeviceTypes.BasicActuator_02:
				case DeviceTypes.LineActuator_03:

					// Subtypes 02 and 03 need only the operating mode and go straight to
					// SetParamsTrieb, without the mode bits or status decoding of subtype 01.
					connectorTemp.Value = radioPacket4BS.Db3;
					connectorTempOut.Value = MathMfc.RangeValue( radioPacket4BS.Db1, connectorTempOut.Min, connectorTempOut.Max, 0, 255, (int)connectorTempOut.DecimalPlaces );

					if( connectorBetriebsart.Value.HasValue )
					{
						byte betrArt = (byte)connectorBetriebsart.Value.Value;

						if( Enum.IsDefined( typeof( Betriebsarten ), betrArt ) )
						{
							Betriebsarten betrieb = (Betriebsarten)betrArt;

							res = new AnswerPacket4BS( radioPacket4BS.RadioType );
							res.IsData = true;

							SetParamsTrieb( radioPacket4BS, betrieb, res );
							return res;
						}
						else
							LogMfc.Debug( "HVACParser_A520 wrong values, betrieb: " + betrArt.ToString() );
					}
					else
						LogMfc.Debug( "HVACParser_A520 no Betriebsart Value" );
					break;

				case DeviceTypes.TemperatureControllerInput_12:

					// Position byte Db3 is rescaled into connectorAkt; subtype 12 builds no reply
					// here, since its replies go through SetValue.
					connectorAkt.Value = MathMfc.RangeValue( radioPacket4BS.Db3, 0, 255, connectorAkt.Min, connectorAkt.Max, (int)connectorAkt.DecimalPlaces );
					break;
			}

			return null;
		}


		/// <summary>
		/// Always returns OK; only subtype 12 fills answer, and every other subtype leaves it null.
		/// </summary>
		public ResultInfo SetValue( EnoceanPortConnector connector, out AnswerPacket answer )
		{
			answer = null;
			if( deviceType == DeviceTypes.TemperatureControllerInput_12 )
			{
				answer = ComputeAnswerPacket();
				return ResultInfo.OK;
			}
			else
				return ResultInfo.OK;
		}

		/// <summary>
		/// Berechnung des Rückgabepakets. 
		/// </summary>
		/// <returns></returns>
		private AnswerPacket ComputeAnswerPacket()
		{
			// Radio type is fixed to A5 here instead of echoing a received telegram.
			AnswerPacket4BS response = new AnswerPacket4BS( EnoceanRadioTypes.Radio4BS_A5 );
			response.IsData = true;

			response.Db0 = response.Db0.SetBit( 3, true ); //LRN, 0 = teach-in Datenpaket
			// Db0 bit 4 follows HasValueGT0 of the operating-mode connector.
			response.Db0 = response.Db0.SetBit( 4, (bool)connectorBetriebsart.Value.HasValueGT0 );

			// Linear scale of the setpoint into a byte: with Min 0, Max 40 and value 20 the
			// product is 127.5, which the cast truncates to 127; absent values leave Db1 and Db3
			// as created.
			if( connectorTempIn.Value.HasValue)
				response.Db1 = (byte)( ( connectorTempIn.Value.Value - connectorTempIn.Min ) / ( connectorTempIn.Max - connectorTempIn.Min ) * 255 );

			if( connectorTemp.Value.HasValue )
				response.Db3 = (byte)MathMfc.RangeValue(connectorTemp.Value.Value, connectorTemp.Min, connectorTemp.Max, 0, 255);

			return response;
		}

		/// <summary>
		/// Service-mode reply: Db3 echoes the incoming Db3 and Db2 the incoming Db1; the incoming
		/// Db2 bit 7 decides whether the given bitPosition or bit 0 of Db1 is set.
		/// </summary>
		private void SetParams( IParseData4 radioPacket4BS, int bitPosition, AnswerPacket4BS res )
		{
			bool paramModus = radioPacket4BS.Db2.GetBool( 7 );

			res.Db3 = radioPacket4BS.Db3;
			res.Db2 = radioPacket4BS.Db1;
			res.Db1 = res.Db1.SetBit( 2, false );

			if( paramModus )
				res.Db1 = res.Db1.SetBit( bitPosition, true );
			else
				res.Db1 = res.Db1.SetBit( 0, true );
		}

		/// <summary>
		/// Operating-mode path: clears Db1 bit 0, then lets SetParamsTrieb write the rest.
		/// </summary>
		private void SetParams( IParseData4 radioPacket4BS, Betriebsarten betrieb, AnswerPacket4BS res )
		{
			res.Db1 = res.Db1.SetBit( 0, false );
			SetParamsTrieb( radioPacket4BS, betrieb, res );
		}

		/// <summary>
		/// PID modes set Db1 bit 2 and send the setpoint from connectorTempIn, using 20 rescaled
		/// when HasValueGT0 is false. Position modes clear bit 2 and send connectorAkt's value, or
		/// echo Db3. Bit 1 is clear for heating and set for cooling.
		/// </summary>
		private void SetParamsTrieb( IParseData4 radioPacket4BS, Betriebsarten betrieb, AnswerPacket4BS res )
		{
			switch( betrieb )
			{
				case Betriebsarten.HeizenPid:
					if( this.connectorTempIn.Value.HasValueGT0 )
						res.Db3 = (byte)MathMfc.RangeValue( this.connectorTempIn.Value.Value, 0, 255, this.connectorTempIn.Min, this.connectorTempIn.Max, 0 );
					else
						res.Db3 = (byte)MathMfc.RangeValue( 20, 0, 255, this.connectorTempIn.Min, this.connectorTempIn.Max, 0 );
					res.Db1 = res.Db1.SetBit( 2, true );
					res.Db1 = res.Db1.SetBit( 1, false ); // Erhitzen
					break;

				case Betriebsarten.KuehlenPid:
					if( this.connectorTempIn.Value.HasValueGT0 )
						res.Db3 = (byte)MathMfc.RangeValue( this.connectorTempIn.Value.Value, 0, 255, this.connectorTempIn.Min, this.connectorTempIn.Max, 0 );
					else
						res.Db3 = (byte)MathMfc.RangeValue( 20, 0, 255, this.connectorTempIn.Min, this.connectorTempIn.Max, 0 );
					res.Db1 = res.Db1.SetBit( 2, true );
					res.Db1 = res.Db1.SetBit( 1, true ); // Kühlen
					break;

				case Betriebsarten.HeizenPos:
					if( this.connectorAkt.Value.HasValue )
						res.Db3 = (byte)this.connectorAkt.Value.Value;
					else
						res.Db3 = radioPacket4BS.Db3;
					res.Db1 = res.Db1.SetBit( 2, false );
					res.Db1 = res.Db1.SetBit( 1, false ); // Erhitzen
					break;

				case Betriebsarten.KuehlenPos:
					if( this.connectorAkt.Value.HasValue )
						res.Db3 = (byte)this.connectorAkt.Value.Value;
					else
						res.Db3 = radioPacket4BS.Db3;
					res.Db1 = res.Db1.SetBit( 2, false );
					res.Db1 = res.Db1.SetBit( 1, true ); // Kühlen
					break;
			}

			// Runs for every operating mode: Db2 comes from connectorTempOut's value, written
			// earlier in the same ParsePacket call, scaled with connectorRoomTemp's Min and Max;
			// both must be mapped and the value present.
			res.Db2 = (byte)MathMfc.RangeValue( this.connectorTempOut.Value.Value, 0, 255, this.connectorRoomTemp.Min, this.connectorRoomTemp.Max, 0 );
		}
		#endregion Methods
	}
}
