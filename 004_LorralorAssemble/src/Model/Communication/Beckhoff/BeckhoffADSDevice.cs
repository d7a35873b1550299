/*
 * Assigns each module port its TwinCAT ADS process-image address: an index group, a byte offset
 * and, for digital ports, a bit offset. The public GenerateIndexes sorts modules into input and
 * output lists by their process-image flags and address, then walks each list once, keeping a
 * running byte position that every module advances by its size. SetPortIndex stores the result on
 * the port's InpIndex or OutIndex, which GetIndex later reads back. InputIndexGroup,
 * OutputIndexGroup and IsBusKoppler must be set before GenerateIndexes runs, and the start and
 * size properties describe only the most recent run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
    public class BeckhoffADSComPort
    {
        public BeckhoffADSComPort()
        {
        }
    }

	public class IndexManager
	{
		/// <remarks>
		/// The TwinCAT index group to be used when writing/reading interface objects to/from the PLC.
		/// </remarks>
		public uint OutputIndexGroup, InputIndexGroup;

		/// <remarks>
		/// indicates weather to calculate a modules index using a 4-byte offset or a two byte offset.
		/// </remarks>
		public bool IsBusKoppler = false;

		/// <summary>
		/// Byte positions written by the last GenerateIndexes run; an end is the first byte after
		/// the last module.
		/// </summary>
		private int _indexStartInput, _indexEndInput;
		private int _indexStartOutput, _indexEndOutput;

		#region  Properties

		public int IndexStartInput { get { return _indexStartInput; } }
		/// <summary>
		/// For example, in non-coupler mode, inputs start at 4 and one 8-pin digital module ends at
		/// 5, giving a size of 1.
		/// </summary>
		public int IndexSizeInput { get { return _indexEndInput - _indexStartInput; } }
		public int IndexStartOutput { get { return _indexStartOutput; } }
		public int IndexSizeOutput { get { return _indexEndOutput - _indexStartOutput; } }

		#endregion

        /// <summary>
        /// Returns whatever SetPortIndex stored on the port for the chosen direction.
        /// </summary>
        public PortIndex GetIndex(BasicPortBaseMfc port, bool isInput)
        {
            if (!isInput)
            {
                return (PortIndex)port.OutIndex;
            }
            else
            {
                return (PortIndex)port.InpIndex;
            }
        }
        /// <remarks>
        /// Generates indexes for all modules in the list.
        /// </remarks>
        /// <param name="modules">The list of modules to generate indices for</param>
        public void GenerateIndexes(System.Collections.Generic.List<Modules.AnyModulMfc> modules)
        {
            // Exceptions are logged and not rethrown, so callers see no failure; fields already
            // assigned through the out parameters keep their values.
            try
            {
                // split input/output always active and input/output only active modules
                System.Collections.Generic.List<Modules.AnyModulMfc> modules_input_output_always = new System.Collections.Generic.List<Modules.AnyModulMfc>();
                System.Collections.Generic.List<Modules.AnyModulMfc> modules_input_only = new System.Collections.Generic.List<Modules.AnyModulMfc>();
                System.Collections.Generic.List<Modules.AnyModulMfc> modules_output_only = new System.Collections.Generic.List<Modules.AnyModulMfc>();

                for (int i = 0;i<modules.Count;i++)
                {
                    Modules.AnyModulMfc module = modules[i];
                    if (module != null)
                    {

                        // A module with both flags ends up in both lists, so its ports get both an
                        // InpIndex and an OutIndex. Modules with neither flag get no index at all.
                        if (module.Options.HasFlag(Modules.ModulSettings.UseInputProcessImage) && module.Options.HasFlag(Modules.ModulSettings.UseOutputProcessImage))
                        {
                            modules_input_output_always.Add(module);
                        }
                        else if (module.Options.HasFlag(Modules.ModulSettings.UseInputProcessImage))
                        {
                            modules_input_only.Add(module);
                        }
                        else if (module.Options.HasFlag(Modules.ModulSettings.UseOutputProcessImage))
                        {
                            modules_output_only.Add(module);
                        }
                    }
                }

                // List.Sort is not stable, so modules with equal addresses may come out in either
                // order. Nulls were filtered out above, so the comparer never sees one.
                modules_input_output_always.Sort(CompareModulAdress);
                modules_input_only.Sort(CompareModulAdress);
                modules_output_only.Sort(CompareModulAdress);

                // Inserting at 0 while walking backwards keeps the bidirectional modules in
                // ascending address order ahead of the others. For example, both [A(1), B(5)] plus
                // input-only [C(2)] gives [A, B, C].
                for (int i = modules_input_output_always.Count - 1;i>=0; i--)
                {
                    Modules.AnyModulMfc module = modules_input_output_always[i];
                    modules_input_only.Insert(0, module);
                    modules_output_only.Insert(0, module);
                }

                GenerateIndexes(IsBusKoppler, modules_input_only, true, out _indexStartInput, out _indexEndInput);
                GenerateIndexes(IsBusKoppler, modules_output_only, false, out _indexStartOutput, out _indexEndOutput);

            }
            catch (Exception ex)
            {
                Lorralor.Core.Logging.Log.Error("Error in IndexManager.GenerateIndexes", ex);
            }
        }

        public int CompareModulAdress(Modules.AnyModulMfc x, Modules.AnyModulMfc y)
        {
            return x.Address.CompareTo(y.Address);
        }

        /// <remarks>
        /// Generates indices for a list of modules
        /// </remarks>
        /// <param name="dif8bit">Indicates, wether to use various bit-lengths to calculate IndexOffset</param>
        /// <param name="modules">The list of modules to calculate indexes for</param>
        /// <param name="isInput">Indicates, wether those modules are input or output modules</param>
        /// <param name="baseIndex">The base index to start calculation with</param>
        /// <param name="endIndex">The last base-index + index size</param>
        private void GenerateIndexes(bool dif8bit, System.Collections.Generic.List<Modules.AnyModulMfc> modules, bool isInput, out int baseIndex, out int endIndex)
        {
            int pinIndex = 0;

            int size;
            // In bus-coupler mode, offsets start at 0 and each analog or impulse channel has a
            // base width of 2. Otherwise inputs start at byte 4, outputs at 4 + 2048 = 2052, and
            // the width is 1.
            if (dif8bit)
            {
                baseIndex = 0;
                endIndex = baseIndex;
                size = 2;
            }
            else
            {
                baseIndex = 4;
                if (!isInput)
                {
                    baseIndex = baseIndex + 2048;
                }
                endIndex = baseIndex;
                size = 1;
            }

            foreach (Modules.AnyModulMfc module in modules)
            {
                uint indexGroup;

                if (isInput)
                {
                    indexGroup = InputIndexGroup;
                }
                else
                {
                    indexGroup = OutputIndexGroup;
                }

                if (module.Options.HasFlag(Modules.ModulSettings.IsAnalog) || module.Options.HasFlag(Modules.ModulSettings.IsRTD) || module.Options.HasFlag(Modules.ModulSettings.IsPhase))
                {
                    pinIndex = 0;

                    // The offset comes only from MAddress, so the order of the port dictionary
                    // does not matter.
                    foreach (BasicPortBaseMfc analogPort in module.PortListMfc.Values)
                    {
                        if (analogPort != null)
                        {
                            // Channel k sits at endIndex + k*size + (k-1)*2, so channels are
                            // size+2 bytes apart. With size 1, endIndex 4 and MAddress 2, this
                            // gives 4 + 2 + 2 = 8, and IndexOffset = 8 - 4 = 4. IndexOffset is
                            // always relative to baseIndex.
                            int index = endIndex + (analogPort.MAddress * size) + (analogPort.MAddress - 1) * 2;
                            PortIndex newIndex = new PortIndex()
                            {
                                IndexGroup = indexGroup,
                                IndexOffset = index - baseIndex
                            };

                            SetPortIndex(analogPort, isInput, newIndex);
                        }
                    }

                    // A module is sized by PinCount rather than by the ports actually present.
                    // Four pins at size 1 advance endIndex by 12.
                    endIndex = endIndex + (module.PinCount * (2 + size));
                }
                else if (module.Options.HasFlag(Modules.ModulSettings.IsImpuls))
                {
                    pinIndex = 0;

                    foreach (BasicPortBaseMfc impulsPort in module.PortListMfc.Values)
                    {


                        if (impulsPort != null)
                        {
                            int index;
                            if (module.ModulType== Modules.ModulTypeClient.CounterModul)
                            {
                                // Counter modules use a stride of size+4 instead of size+2.
                                // Channel k sits at endIndex + size + (k-1)*(size+4).
                                index = endIndex + (impulsPort.MAddress * size) + (impulsPort.MAddress - 1) * 4;

                            }
                            else
                            {
                                index = endIndex + (impulsPort.MAddress * size) + (impulsPort.MAddress - 1) * 2;
                            }                            
                            PortIndex newIndex = new PortIndex()
                            {
                                IndexGroup = indexGroup,
                                IndexOffset = index - baseIndex
                            };

                            SetPortIndex(impulsPort, isInput, newIndex);
                        }
                    }
                    if (module.ModulType == Modules.ModulTypeClient.CounterModul)
                    {
                        endIndex = endIndex + (module.PinCount * (size + 4));

                    }
                    else
                    {
                        endIndex = endIndex + (module.PinCount * (size + 2));
                    }
                }
                else if (module.Options.HasFlag(Modules.ModulSettings.IsDigital))
                {
                    if (pinIndex > 0 && 
                        module.ModulType != Modules.ModulTypeClient.DigitalInOutRedundanzModul && 
                        module.ModulType != Modules.ModulTypeClient.DigitalInOutRedundanzSafetyModul && 
                        module.ModulType != Modules.ModulTypeClient.SafetyRelaysModul && 
                        module.ModulType != Modules.ModulTypeClient.SafetyDigitalInputModul && 
                        module.ModulType != Modules.ModulTypeClient.SafetyDigitalInputModulTriple && 
                        module.ModulType != Modules.ModulTypeClient.DigitalInOutRedundanzModulSafetyDoubleChannel && 
                        module.ModulType !=  Modules.ModulTypeClient.SafetyScannerAndSafetyRelaysModul)
                    {
                        pinIndex = 0;
                        endIndex = endIndex + 1;
                    }

                    // Every port of a digital module shares one byte offset and differs only in
                    // its bit position, PinOffset.
                    int index = endIndex - baseIndex;

                    foreach (BasicPortBaseMfc digitalPort in module.PortListMfc.Values)
                    {
                        if (digitalPort != null)
                        {
                            PortIndex newIndex = new PortIndex()
                            {
                                IndexGroup = indexGroup,
                                IndexOffset = index,
                                PinOffset = digitalPort.MAddress + pinIndex
                            };

                            SetPortIndex(digitalPort, isInput, newIndex);

                        }
                    }

                    // On the input side, a safety relay module uses two more bits than its pin
                    // count.
                    if (isInput && module.ModulType == Modules.ModulTypeClient.SafetyRelaysModul)
                    {
                        pinIndex += 2;
                    }

                    // Each complete group of 8 bits moves endIndex forward one byte. For example,
                    // 12 pins gives pinIndex 4 and endIndex + 1, and the remaining 4 bits are
                    // closed into a second byte below.
                    pinIndex += module.PinCount;

                    while (pinIndex > 7)
                    {
                        pinIndex -= 8;
                        endIndex = endIndex + 1;
                    }
                }
                // Any partly filled byte is closed after each module, so the next module starts
                // on a new byte at bit 0.
                if (pinIndex > 0)
                {
                    pinIndex = 0;
                    endIndex = endIndex + 1;
                }
            }
        }

        /// <summary>
        /// Writes the index for one direction only, so an output run never overwrites a port's
        /// input index. Each assignment is logged at debug level with the port name, MAddress,
        /// group, offset and pin offset.
        /// </summary>
        private static void SetPortIndex(BasicPortBaseMfc port, bool isInput, PortIndex newIndex)
        {
            if (isInput)
            {
                port.InpIndex = newIndex;
            }
            else
            {
                port.OutIndex = newIndex;
            }
            LogMfc.Debug("IndexManager.GenerateIndexes: " + (isInput ? "INPUT " : "OUTPUT ") + port.Name + " " + port.MAddress.ToString() + " " + newIndex.IndexGroup.ToString() + " " + newIndex.IndexOffset.ToString() + " " + newIndex.PinOffset.ToString());

        }
    }
    /// <summary>
    /// Represents the index-modulo to the TwinCAT NetId of a specific port on a regarding module.
    /// </summary>
    public class PortIndex
    {
        /// <remarks>
        /// Groupindex to create the full TwinCAT ads index.
        /// </remarks>
        public uint IndexGroup;

        /// <remarks>
        /// Indexoffset to create the full TwinCAT ads index.
        /// </remarks>
        public int IndexOffset;

        /// <remarks>
        /// Only relevant for digital ports, as they are treated as bits in the process-image.
        /// </remarks>
        public int PinOffset;
    }
}
