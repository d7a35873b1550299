/*
 * Turns F6-04 key card RPS telegrams into a two-state connector value, Max for the recognised
 * pattern and Min otherwise, and renders that state as text for ToString.
 */
using System;
using Lorralor.Assemble.Model.Communication.EnOcean.common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.EnOcean.Core.EEP
{
	/// <summary>
	/// Version 2.6
	/// RPS-Datentelegramm für F6-04-01 Keycard
	/// </summary>
	public class KeyCardParser_F604 : RadioPacketRPSParser_F6
	{
		#region Enums

		public enum DeviceTypes : byte
		{
			ActivatedSwitch_01 = 0x01,
			ActivatedSwitchErp2_02 = 0x02
		}

		public enum Switch : int
		{
			NoCard = 0,
			CardInserted = 0x64
		}



		#endregion //Enums

		private DeviceTypes deviceType;
		private PortConnector connector;

		#region Constructors and Destructors

		public KeyCardParser_F604( DeviceTypes deviceType, PortConnector inserted )
			: base( FunctionTypes.KeyCard_04 )
		{
			this.deviceType = deviceType;
			this.connector = inserted;
		}

		#endregion

		#region Eigenschaften

		public override byte DeviceType
		{
			get { return (byte)deviceType; }
		}

		#endregion


		#region Methods

		/// <summary>
		/// Subtype 01 needs Db0 exactly 0x70 together with NuState; subtype 02 only tests bits 2
		/// and 7, so 0x84 gives Max and 0x80 gives Min. Any other subtype leaves the connector
		/// untouched.
		/// </summary>
		public override AnswerPacket ParsePacket( IParseData0 radioPacket )
		{
			byte db0 = radioPacket.Db0;

			switch( deviceType )
			{
				case DeviceTypes.ActivatedSwitch_01:
					if( db0 == 0x70 && radioPacket.NuState )
						connector.Value = connector.Max;
					else
						connector.Value = connector.Min;
					break;

				case DeviceTypes.ActivatedSwitchErp2_02:
					if( db0.GetBool( 2 ) && db0.GetBool( 7 ) )
						connector.Value = connector.Max;
					else
						connector.Value = connector.Min;
					break;

				default:
					break;
			}
			return null;
		}

		public override string ToString()
		{
			return "KeyCard " + statusToString( connector );
		}

		/// <summary>
		/// A null connector gives None, no value gives Unknown, a value equal to Max gives Enabled,
		/// and anything else, including Min, gives Disabled.
		/// </summary>
		private static string statusToString( PortConnector pc )
		{
			if( pc == null ) return "None";

			if( !pc.Value.HasValue ) return "Unknown";

			if( pc.Value == pc.Max ) return "Enabled";

			return "Disabled";
		}

		#endregion Methods
	}
}
