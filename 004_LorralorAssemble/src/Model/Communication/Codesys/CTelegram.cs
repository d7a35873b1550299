using System;

namespace Lorralor.Assemble.Model.Communication.Codesys
{
	/// <summary>
	/// An der OCT-Telegramm-Struktur
	/// </summary>
	public class CTelegram
	{
		public byte[] Identity = new byte[]{0x00 , 0x2D, 0x53, 0x33};	//default ist :  00 2D 53 33
		public uint ID;
		/// <summary>
		/// Stays 1 unless the caller sets another value.
		/// </summary>
		public ushort Index = 1;	//der Telegramm-Index ist immer 1, wenn nicht gesetzt
		public ushort SubIndex;
		public ushort Items;
		public ushort Length;
		public ushort Counter;
		public byte Flags;
		public byte Checksum;
		public byte[] Data;
	}
}
