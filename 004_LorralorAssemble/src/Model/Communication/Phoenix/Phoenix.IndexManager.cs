/*
 * Assigns Modbus register addresses to module ports. Modules are sorted by address in place. A
 * running index then advances by a per-module step for each MR, analog or RTD module, while every
 * other module is skipped and consumes no registers. Each port of a handled module gets a
 * ModbusPortConfigItem whose register is the index plus the port's MAddress minus one, with input
 * and output registers offset by 8000 and 9000, and a summary line goes into Cache.
 * GenerateIndexes resets this state first and logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
	using Log = Lorralor.Core.Logging.Log; // Lorralor.Assemble.Model.Log is a namespace
	public class IndexManager
	{
		/// <summary>
		/// After a successful run, both hold the total registers reserved by all handled modules.
		/// </summary>
		public int MaxInputIndex;
		public int MaxOutputIndex;
		/// <summary>
		/// A ushort, so a total above 65535 wraps around to low values.
		/// </summary>
		private ushort index = 0;

		/// <summary>
		/// One entry per configured port: module ID:port name:ModulAssignment:register:input
		/// register:output register.
		/// </summary>
		public List<String> Cache = new List<String>();

		public IndexManager()
		{

		}


		public void  GenerateIndexes(List<AnyModulMfc> modules)
		{
            try
            {
                Cache.Clear();
                index = 0;
                Generate(modules);

                MaxInputIndex = index;
                MaxOutputIndex = index;
            }
            catch(Exception ex)
            {
                // On an error the exception is only logged. Cache may then hold a partial list,
                // some ports may already have new configs, and the Max fields keep their previous
                // values.
                Log.Error("IndexManager.GenerateIndexes", ex);
            }
        }

        /// <summary>
        /// Returns each distinct module address once, in the order first met.
        /// </summary>
        private List<UInt64> universeIDModule(List<Modules.AnyModulMfc> modules)
        {
            var ids = new List<UInt64>();

            foreach (var modul in modules)
            {
                if (!ids.Contains(modul.Address))
                    ids.Add(modul.Address);
            }

            return ids;
        }

        public int CompareModulAdress(AnyModulMfc x, AnyModulMfc y)
		{
			return x.Address.CompareTo(y.Address);
		}

		private void Generate(List<AnyModulMfc> modules)
		{

			// Sorts the caller's list itself, so register blocks are laid out in ascending module
			// address order.
			modules.Sort(CompareModulAdress);

			foreach (var modul in modules)
			{
                //读寄存器长度(单位：字)
                ushort iTorvonixReadLength = 1;
                //步长(多个数据物理连续的情况，在需要物理步进的情况下，该属性不能设置成1)
                ushort step = 1;

                // MR modules reserve three registers and read two-register values, which
                // AddresstoBufferAdapter maps to Float.
                if (modul.ModulType == (int)ModulModelf.MR)
				{
					step = 3;
                    iTorvonixReadLength = 2;
                }
                else if (modul.Options.HasFlag(ModulSettings.IsAnalog)
                    || modul.Options.HasFlag(ModulSettings.IsRTD))
                {
                    // Analog and RTD modules reserve one register per pin, and AO modules two per
                    // pin. For example, a 4-pin AI module at index 0 takes registers 0 to 3 and
                    // the next module starts at 4, while a 4-pin AO module would move the start to
                    // 8.
                    step = (ushort)modul.PinCount;
                    if (modul.ModulType == (int)ModulModelf.AO)
                    {
                        step = (ushort)(modul.PinCount * 2);
                    }
                }
                else
                {
                    // Such a module gets no port configured, and the index is not advanced.
                    continue;
                }
             
               
				foreach (var iPortMfc in modul.PortListMfc.Values)
				{
					var port = iPortMfc as Ports.BasicPortBaseMfc;

					if (port != null)
					{
                        if(modul.ModulType == (Int32)ModulModelf.AO)
                        {
                            if (port.AssignablePortType.HasFlag(Ports.AssignablePortTypes.AI010V))
                            {
                                port.TempMAddress = port.MAddress;
                            }
                        }
                        // Register = index + MAddress - 1; e.g. index 4 and MAddress 2 give
                        // register 5, input 8005 and output 9005.
                        var iModbusConfigItem = AddresstoBufferAdapter((int)iTorvonixReadLength, (ushort)(index + (port.MAddress - 1)));

                        if (modul.FirmwareID == (int)ModulModelf.DI || modul.FirmwareID == (int)ModulModelf.BOPT8 ||
                            modul.FirmwareID == (int)ModulModelf.RO || modul.FirmwareID == (int)ModulModelf.FO)
                        {
                            port.TempMAddress = port.MAddress;
                        }

                        if (modul.ModulType == (int)ModulModelf.AO)
                        {
                            if (port.AssignablePortType.HasFlag(Ports.AssignablePortTypes.AI010V) || port.AssignablePortType.HasFlag(Ports.AssignablePortTypes.AI420mA))
                            {
                                port.TempMAddress = port.MAddress;
                            }
                        }

                        if (modul.FirmwareID == (int)ModulModelf.DO)
                        {
                            port.TempMAddress = port.MAddress;
                            // DO ports above 16 move into the next register: MAddress 18 gives
                            // TempMAddress 2 and all three register numbers one higher.
                            if (port.MAddress > 16)
                            {
                                port.TempMAddress = (ushort)(port.MAddress - 16);
                                iModbusConfigItem.RegisterID += 1;
                                iModbusConfigItem.RegisterIDOblerioInput += 1;
                                iModbusConfigItem.RegisterIDOblerioOutput += 1;
                            }
                        }

                        if (modul.ModulType == (int)ModulModelf.MR)
                        {
                            port.TempMAddress = port.MAddress;
                        }
              
						iModbusConfigItem.Name = port.Name;

						// Assumes the port also implements IModbusPortConfig; otherwise iConnf is
						// null, the dereference below throws, and the run ends in the catch of
						// GenerateIndexes.
						var iConnf = iPortMfc as IModbusPortConfig;
                        // For MR firmware, existing items keep their RegisterID and data type and
                        // only receive the new input and output registers.
                        if (modul.FirmwareID == (int)ModulModelf.MR)
                        {
							for (int i = 0; i < iConnf.ModbusConfig.Items.Length; i++)
							{
								if (iConnf.ModbusConfig.Items[i] != null)
								{
									iConnf.ModbusConfig.Items[i].RegisterIDOblerioInput = iModbusConfigItem.RegisterIDOblerioInput;
									iConnf.ModbusConfig.Items[i].RegisterIDOblerioOutput = iModbusConfigItem.RegisterIDOblerioOutput;
								}
							}
						}
                        else
                        {
							// Every other module has its config replaced by the single item built
							// above.
							iConnf.ModbusConfig.Create(1);
							iConnf.ModbusConfig.Items[0] = iModbusConfigItem;
						}

                        Cache.Add(modul.ID.ToString() + ":" + port.Name + ":" + port.ModulAssignment.ToString() + ":" + iModbusConfigItem.RegisterID + ":" + iModbusConfigItem.RegisterIDOblerioInput + ":" + iModbusConfigItem.RegisterIDOblerioOutput);
                    }
				}
				// Advanced once per handled module after all its ports, so every port of one
				// module shares the same base index.
				index += (ushort)step;

			}

		}

		ModbusPortConfigItem AddresstoBufferAdapter(int pDataLength, ushort pStartedAddress)
		{

			ModbusPortConfigItem conf = new ModbusPortConfigItem();
			conf.Max = 65555D;
			conf.RegisterID = pStartedAddress;
			// The ushort casts wrap: a start address of 57536 gives an input register of 0.
			conf.RegisterIDOblerioInput = (ushort)(pStartedAddress + 8000);
            conf.RegisterIDOblerioOutput = (ushort)(pStartedAddress + 9000);

            // Register length picks the data type: 1 gives Register, 2 gives Float, 4 gives
            // Float64, and anything else gives Register; this class passes only 1 or 2.
            switch (pDataLength)
			{
				case 1:
					conf.DataType = Lorralor.Assemble.Model.Communication.Modbus.DataTypes.Register;
					break;
				case 2:
					conf.DataType = Lorralor.Assemble.Model.Communication.Modbus.DataTypes.Float;
					break;
				case 4:
					conf.DataType = Lorralor.Assemble.Model.Communication.Modbus.DataTypes.Float64;
					break;
                default:
                    conf.DataType = Lorralor.Assemble.Model.Communication.Modbus.DataTypes.Register;
                    break;
			}

			// Every item reads with function 3 and writes with function 6, whatever its data type.
			conf.FunctionRead = Lorralor.Assemble.Model.Communication.Modbus.ReadFunctions.F3_Read_Holding_Registers;
			conf.FunctionWrite = Lorralor.Assemble.Model.Communication.Modbus.WriteFunctions.F6_Write_Single_Register;
			return conf;
		}
	}


}
