/*
 * Holds the M-Bus configuration items of a port as an array that ISerializableList reaches through
 * Array. Create replaces the array with new default items, SetSerializeCompatiblity passes the
 * format version on to each item, and GetCFields reports which CField values occur.
 */
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using System;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	public class MBusPortConfig : ISerializableList
	{
		/// <summary>
		/// Starts empty, so every loop here runs safely before Create is called.
		/// </summary>
		public MBusPortConfigItem[] Items = new MBusPortConfigItem[0];
		public MBusPortConfig()
		{
		}
		public void SetSerializeCompatiblity(SerializeVersion version)
		{
			for (int i = 0; i < this.Items.Length; i++)
			{
				MBusPortConfigItem mBusPortConfigItem = this.Items[i];
				if (mBusPortConfigItem != null)
				{
					mBusPortConfigItem.SetSerializeCompatiblity(version);
				}
			}
		}
		public void Create(int iCount)
		{
			// Replaces any existing items. A count of 0 leaves the array empty, and a negative
			// count throws OverflowException.
			this.Items = new MBusPortConfigItem[iCount];
			for (int i = 0; i < this.Items.Length; i++)
			{
				this.Items[i] = new MBusPortConfigItem();
			}
		}
		public Array Array
		{
			get
			{
				return this.Items;
			}
		}
		public CFields[] GetCFields()
		{
			// Each CField has a fixed slot, and slots with no matching item keep their default.
			// Example: items CF5B, CFMU and CF5B give CFMU in slot 0 and CF5B in slot 2, so
			// duplicates collapse into one slot.
			CFields[] array = new CFields[5];
			for (int i = 0; i < this.Items.Length; i++)
			{
				MBusPortConfigItem mBusPortConfigItem = this.Items[i];
				if (mBusPortConfigItem != null)
				{
					switch (mBusPortConfigItem.CField)
					{
					case CFields.CFMU:
						array[0] = CFields.CFMU;
						break;
					case CFields.CF4B:
						array[1] = CFields.CF4B;
						break;
					case CFields.CF5B:
						array[2] = CFields.CF5B;
						break;
					case CFields.CF6B:
						array[3] = CFields.CF6B;
						break;
					case CFields.CF7B:
						array[4] = CFields.CF7B;
						break;
					}
				}
			}
			return array;
		}
	}
}
