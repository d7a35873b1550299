using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.Oblerio
{
	/// <summary>
	/// The process image of the coupler's modules: their ports' config items carry the registers
	/// (inputs from 0, outputs from 512, each image 512 words). Keeps the first register after the
	/// highest one used in each image, so the poll thread reads only the blocks that hold ports.
	/// </summary>
	public class IndexManager
	{
		public int MaxInputIndex;
		public int MaxOutputIndex;

		public List<String> Cache = new List<String>();

		public void GenerateIndexes(List<AnyModulMfc> modules)
		{
			Cache.Clear();
			MaxInputIndex = 0;
			MaxOutputIndex = 0;
			foreach (AnyModulMfc modul in modules)
			{
				foreach (PortBaseMfc port in modul.PortListMfc.Values)
				{
					IModbusPortConfig config = port as IModbusPortConfig;
					if (config == null)
					{
						continue;
					}
					foreach (ModbusPortConfigItem item in config.ModbusConfig.Items)
					{
						MaxInputIndex = Math.Max(MaxInputIndex, item.RegisterIDOblerioInput + item.Quantity);
						if (item.RegisterIDOblerioOutput >= 512)
						{
							MaxOutputIndex = Math.Max(MaxOutputIndex, item.RegisterIDOblerioOutput - 512 + item.Quantity);
						}
						Cache.Add(modul.ID.ToString() + ":" + port.Name + ":" + item.RegisterIDOblerioInput + ":" + item.RegisterIDOblerioOutput);
					}
				}
			}
		}
	}
}
