/*
 * Holds an array of SnmpPortConfigItem and exposes it through the Array property. Create replaces
 * the array with iCount new items, and a count of zero leaves it empty.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
	using System;
	using Lorralor.Assemble.Model.Compatibility;
	using Lorralor.Assemble.Model.Serializer;
	
	public class SnmpPortConfig : ISerializableList
	{
		public SnmpPortConfigItem[] Items = new SnmpPortConfigItem[] { };

		public SnmpPortConfig()
		{
		}

		public void Create(int iCount)
		{
			this.Items = new SnmpPortConfigItem[iCount];
			for (int i = 0; i < this.Items.Length; ++i)
				this.Items[i] = new SnmpPortConfigItem();
		}

		public Array Array
		{
			get { return Items; }
		}
	}
}
