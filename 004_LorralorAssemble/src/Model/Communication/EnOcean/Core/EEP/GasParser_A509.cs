/*
 * Decodes 4BS telegrams from gas and air-quality sensors into port connector values. The
 * constructor fixes the sensor subtype and keeps the given main connector. Depending on the
 * subtype, it also picks the extra outputs by their EnoceanType or, for VOC, indexes them by
 * EnoceanSuffix. ParsePacket then reads Db0..Db3 of each telegram, scales or bit-assembles the
 * fields for that subtype and writes them to the connectors chosen at construction. It never
 * builds a reply, so it returns null in every case.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
	/// <summary>
	/// Version 2.6
	/// 4BS-Datentelegramme für 
	/// A5-09-02 CO-Sensor
	/// A5-09-04 CO2-Sensor
	/// A5-09-05 VOC-Sensor
	/// A5-09-06 Radon-Sensor
	/// A5-09-07 Partikel-Sensor
	/// A5-09-08 Pure CO2-Sensor
	/// </summary>
	public class GasParser_A509 : RadioPacket4BSParser_A5
	{
		#region Enums

		/// <summary>
		/// Subtype byte returned by DeviceType; it decides both which outputs the constructor maps
		/// and how ParsePacket decodes a telegram.
		/// </summary>
		public enum DeviceTypes : byte
		{
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-02 CO-Sensor
			/// </summary>
			COSensor_02 = 0x02,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-04 CO2-Sensor
			/// </summary>
			CO2Sensor_04 = 0x04,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-05 VOC-Sensor
			/// </summary>
			VOCSensor_05 = 0x05,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-06  Radon-Sensor
			/// </summary>
			Radon_06 = 0x06,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-07 Partikel-Sensor
			/// </summary>
			Particles_07 = 0x07,
			/// <summary>
			/// Version 2.6
			/// 4BS-Datentelegramm für A5-09-08 Pure CO2-Sensor
			/// </summary>
			PureCO2_08 = 0x08,
		}

		/// <summary>
		/// Substance codes; 21 has no member, so the numbering is not contiguous.
		/// </summary>
		public enum Identifications : byte
		{
			VOCT_total = 0,
			Formaldehyde = 1,
			Benzene = 2,
			Styrene = 3,
			Toluene = 4,
			Tetrachloroethylene = 5,
			Xylene = 6,
			nHexane = 7,
			nOctane = 8,
			Cyclopentane = 9,
			Methanol = 10,
			Ethanol = 11,
			OnePentanol = 12,
			Acetone = 13,
			Ethylene_Oxide = 14,
			Acetaldehyde_ue = 15,
			Acetic_Acid = 16,
			Propionice_Acid = 17,
			Valeric_Acid = 18,
			Butyric_Acid = 19,
			Ammoniac = 20,
			Hydrogen_Sulfide = 22,
			Dimethylsulfide = 23,
			TwoButanol_butyl_Alcohol = 24,
			TwoMethylpropanol = 25,
			Diethyl_ether = 26,
			Ozone = 0xff
		}

		#endregion //Enums

		private DeviceTypes deviceType;

		/// <summary>
		/// Upper end of the raw humidity byte: the CO2 subtype reads Db3 against a 0..200 span
		/// rather than 0..255.
		/// </summary>
		public const double BYTE_MAX_HUMIDITY = 200.0;
		public const double CO_SCALE_MAX = 1020.0;
		public const double DUST_SCALE_MAX = 511.0;
		public const double CO2_SCALE_MAX = 2550.0;
		public const double PURE_CO2_SCALE_MAX = 2000.0;
		public const double VOLT_SCALE_MAX = 5.1;
		public const double TEMP_SCALE_MAX = 51.0;
		public const double VOC_SCALE_MAX = 65535.0;

		/// <summary>
		/// Created only by ParseConnectorsVOC, so it stays null for the other subtypes; ParsePacket
		/// reads it only in the VOC case.
		/// </summary>
		private Dictionary<byte, PortConnector> connectorsByEnoceanSuffix;
		/// <summary>
		/// Main connector passed as current; every subtype except VOC writes its primary reading
		/// here, including the radon value and one particle field.
		/// </summary>
		private PortConnector connectorCO2;
		/// <summary>
		/// Optional outputs filled by the ParseConnectors helpers; ParsePacket checks each for null
		/// and skips it when the matching output was not supplied.
		/// </summary>
		private PortConnector connectorTemp;
		private PortConnector connectorHum;
		private PortConnector connectorVolt;
		private PortConnector dust2Connector;
		private PortConnector dust1Connector;

		#region Constructors and Destructors

		/// <summary>
		/// Only the connector types relevant to the subtype are picked from multiOutputs; Radon and
		/// PureCO2 use current alone.
		/// </summary>
		public GasParser_A509( DeviceTypes deviceType, PortConnector current, PortConnector[] multiOutputs )
			: base( FunctionTypes.Gas_09 )
		{
			this.deviceType = deviceType;
			this.connectorCO2 = current;

			switch( deviceType )
			{
				case DeviceTypes.COSensor_02:
					ParseConnectorsCO( multiOutputs );
					break;

				case DeviceTypes.CO2Sensor_04:
					ParseConnectorsCO2( multiOutputs );
					break;

				case DeviceTypes.VOCSensor_05:
					ParseConnectorsVOC( multiOutputs );
					// For VOC, current joins the dictionary only when its suffix is 0;
					// Dictionary.Add throws if an output with suffix 0 was already added by
					// ParseConnectorsVOC.
					if( ( current as EnoceanPortConnector ).EnoceanSuffix == 0 )
						connectorsByEnoceanSuffix.Add( 0, current );
					break;

				case DeviceTypes.Particles_07:
					ParseConnectorsPart( multiOutputs );
					break;

				case DeviceTypes.PureCO2_08:
				case DeviceTypes.Radon_06: //nur als Gerät, noch keine Datenportdefinition
					break;
			}
		}

		private void ParseConnectorsPart( PortConnector[] outputs )
		{
			// Every element must be an EnoceanPortConnector, since the as cast yields null
			// otherwise and the EnoceanType read then throws; outputs of other types are ignored
			// and a later duplicate replaces an earlier one.
			for( int i = 0; i < outputs.Length; i++ )
			{
				EnoceanPortConnector connector = outputs[i] as EnoceanPortConnector;

				switch( connector.EnoceanType )
				{
					case EnoceanPortConnectorTypes.Dust2:
						dust2Connector = connector;
						break;
					case EnoceanPortConnectorTypes.Dust1:
						dust1Connector = connector;
						break;
				}
			}
		}

		private void ParseConnectorsCO2( PortConnector[] outputs )
		{
			// Same scan as ParseConnectorsPart, keeping the humidity and temperature outputs.
			for( int i = 0; i < outputs.Length; i++ )
			{
				EnoceanPortConnector connector = outputs[i] as EnoceanPortConnector;

				switch( connector.EnoceanType )
				{
					case EnoceanPortConnectorTypes.Humidity:
						connectorHum = connector;
						break;

					case EnoceanPortConnectorTypes.Temperature:
						connectorTemp = connector;
						break;
				}
			}
		}

		private void ParseConnectorsCO( PortConnector[] outputs )
		{
			// Same scan, keeping the temperature and supply-voltage outputs.
			for( int i = 0; i < outputs.Length; i++ )
			{
				EnoceanPortConnector connector = outputs[i] as EnoceanPortConnector;

				switch( connector.EnoceanType )
				{
					case EnoceanPortConnectorTypes.Temperature:
						connectorTemp = connector;
						break;

					case EnoceanPortConnectorTypes.SupplyVoltage:
						connectorVolt = connector;
						break;
				}
			}
		}

		private void ParseConnectorsVOC( PortConnector[] outputs )
		{
			// Capacity preset to the output count; each suffix must be unique, because Add throws
			// on a duplicate key.
			connectorsByEnoceanSuffix = new Dictionary<byte, PortConnector>( outputs.Length );

			for( int i = 0; i < outputs.Length; i++ )
				{
				EnoceanPortConnector connector = outputs[i] as EnoceanPortConnector;

				connectorsByEnoceanSuffix.Add( connector.EnoceanSuffix, connector );
				}
		}
		#endregion

		#region Eigenschaften

		public override byte DeviceType
		{
			get { return (byte)deviceType; }
		}

		#endregion

		/// <summary>
		/// Multipliers indexed by the two low bits of Db0 in the VOC case; since ParsePacket masks
		/// that index with 0x3 it is always 0..3, so the -1 fallback of GetDivision is not reached
		/// from there.
		/// </summary>
		static readonly double[] DIVISION = { 0.01, 0.1, 1.0, 10.0 };

		/// <summary>
		/// Berechnet den Skalierungsmultiflikator aus den Bits 1 und 2 von EEP_Scaling_VOC. 
		/// </summary>
		/// <param name="index">Der berechnete Index (Bit 1 und 2 aus EEP_Scaling_VOC). </param>
		/// <returns>Der Multiplikator, bei ungültigem Index -1.</returns>
		///	<remarks>
		///	0 1  division  Einheit
		///	0 0  0,01 µg/m3
		///		0 1  0,1 µg/m3
		///		1 0  1 µg/m3 (default)
		///		1 1  10 µg/m3 (unit case 125%-rule)
		/// </remarks>
		private double GetDivision( int index )
		{
			if( index < DIVISION.Length && index >= 0 )
				return DIVISION[index];

			return ( -1.0 );
		}

		#region Methods

		public override AnswerPacket ParsePacket( IParseData4 radioPacket4BS )
		{
			switch( deviceType )
			{
				case DeviceTypes.COSensor_02:
					
					// Db2 is rescaled through MathMfc.RangeValue using the raw 0..255 span and the
					// connector's Min..Max, passing the connector's DecimalPlaces.
					connectorCO2.Value = MathMfc.RangeValue( radioPacket4BS.Db2, connectorCO2.Min, connectorCO2.Max, 0, 255, (int)connectorCO2.DecimalPlaces );
					if( connectorTemp != null )
					{
						// Db0 bit 1 flags the temperature byte as valid; otherwise the value
						// becomes NoData rather than keeping the previous reading.
						if( radioPacket4BS.Db0.IsBitSet( 1 ) )
							connectorTemp.Value = MathMfc.RangeValue( radioPacket4BS.Db1, connectorTemp.Min, connectorTemp.Max, 0, 255, (int)connectorTemp.DecimalPlaces );
						else
							connectorTemp.Value = (DoubleN)NullReasons.NoData;
					}

					// Supply voltage comes from Db3 with a fixed 3 as the last argument instead of
					// the connector's DecimalPlaces.
					if( connectorVolt != null )
						connectorVolt.Value = MathMfc.RangeValue( radioPacket4BS.Db3, connectorVolt.Min, connectorVolt.Max, 0, 255, 3 );

					break;

				case DeviceTypes.CO2Sensor_04:

					connectorCO2.Value = MathMfc.RangeValue( radioPacket4BS.Db2, connectorCO2.Min, connectorCO2.Max, 0, 255, (int)connectorCO2.DecimalPlaces );

					if( connectorTemp != null )
					{
						if( radioPacket4BS.Db0.IsBitSet( 1 ) )
							connectorTemp.Value = MathMfc.RangeValue( radioPacket4BS.Db1, connectorTemp.Min, connectorTemp.Max, 0, 255, (int)connectorTemp.DecimalPlaces );
						else
							connectorTemp.Value = (DoubleN)NullReasons.NoData;
					}

					if( connectorHum != null )
					{
						// Db0 bit 2 validates humidity, which is read from Db3 with the 0..200 raw
						// span.
						if( radioPacket4BS.Db0.IsBitSet( 2 ) )
							connectorHum.Value = MathMfc.RangeValue( radioPacket4BS.Db3, connectorHum.Min, connectorHum.Max, 0, BYTE_MAX_HUMIDITY, 3 );
						else
							connectorHum.Value = (DoubleN)NullReasons.NoData;
					}

					break;

				case DeviceTypes.VOCSensor_05:

					// 16-bit reading with Db3 as the high byte: Db3 0x01 and Db2 0x2C give 300;
					// with Db0 & 0x3 = 0 the written value is 300 × 0.01 = 3, and with 2 it stays
					// 300.
					int wert = radioPacket4BS.Db3 * 256 + radioPacket4BS.Db2;

					// Db1 selects the target by EnoceanSuffix; a telegram whose Db1 matches no
					// mapped suffix is dropped without error.
					if( connectorsByEnoceanSuffix.ContainsKey( radioPacket4BS.Db1 ) )
						connectorsByEnoceanSuffix[radioPacket4BS.Db1].Value = (DoubleN)( wert * GetDivision( ( radioPacket4BS.Db0 & 0x3 ) ) );

					break;

				case DeviceTypes.Radon_06:
					
					// 10-bit value: Db3 supplies the upper eight bits and the top two bits of Db2
					// the lower two, so Db3 16 and Db2 0xC0 give 64 + 3 = 67.
					connectorCO2.Value = (DoubleN)( ( radioPacket4BS.Db3 << 2 ) + ( radioPacket4BS.Db2 >> 06 ) );

					break;

				case DeviceTypes.Particles_07:

					if( dust1Connector != null )
					{
						// Db0 bits 0, 1 and 2 flag the three 9-bit particle fields as valid; this
						// one joins the low six bits of Db1, shifted left by 3, with the top three
						// bits of Db0, giving at most 511.
						if( radioPacket4BS.Db0.IsBitSet( 0 ) )
							dust1Connector.Value = (DoubleN)( ( ( radioPacket4BS.Db1 & 0x3F ) << 3 ) + ( radioPacket4BS.Db0 >> 5 ) );
						else
							dust1Connector.Value = (DoubleN)NullReasons.NoData;
					}

					if( dust2Connector != null )
					{
						// Second field: the low seven bits of Db2 shifted left by 2, plus the top
						// two bits of Db1.
						if( radioPacket4BS.Db0.IsBitSet( 1 ) )
							dust2Connector.Value = (DoubleN)( ( ( radioPacket4BS.Db2 & 0x7F ) << 2 ) + ( radioPacket4BS.Db1 >> 6 ) );
						else
							dust2Connector.Value = (DoubleN)NullReasons.NoData;
					}

					// Third field goes to the main connector: Db3 doubled plus the top bit of Db2,
					// so Db3 5 and Db2 0x80 give 11.
					if( radioPacket4BS.Db0.IsBitSet( 2 ) )
						connectorCO2.Value = (DoubleN)( ( radioPacket4BS.Db3 << 1 ) + ( radioPacket4BS.Db2 >> 07 ) );
					else
						connectorCO2.Value = (DoubleN)NullReasons.NoData;

					break;

				case DeviceTypes.PureCO2_08:

					// Same Db2 scaling as the CO and CO2 subtypes, with no extra outputs.
					connectorCO2.Value = MathMfc.RangeValue( radioPacket4BS.Db2, connectorCO2.Min, connectorCO2.Max, 0, 255, (int)connectorCO2.DecimalPlaces );

					break;
			}

			return null;
		}

		#endregion Methods
	}
}
