/*
 * Holds a schema's virtual port connections and its interface configurations, each listing modules
 * with their settings. GetModulSettings finds a module's settings by interface ID and module
 * address. The configuration is written and read as a versioned record: version byte, virtual
 * connections, interface count, then each interface.
 */
using System;
using Lorralor.Assemble.Model.Serializer;
using System.IO;

namespace Lorralor.Assemble.Model.Connect
{
    public class SchemaConfiguration : ISerializeMfc
    {
        VirtualPortConnectionList virtualConnections = new VirtualPortConnectionList();
        System.Collections.Generic.List<InterfaceConfiguration> interfaces = new
            System.Collections.Generic.List<InterfaceConfiguration>();
        private const byte SerializeVersion = 1;

        public SchemaConfiguration()
        {
        }


        public VirtualPortConnectionList VirtualConnections
        {
            get
            {
                return virtualConnections;
            }
        }

        public System.Collections.Generic.List<InterfaceConfiguration> Interfaces
        {
            get
            {
                return interfaces;
            }
        }

        /// <summary>
        /// Returns the settings of the first module with the given address in any interface with
        /// the given ID, searching in list order. Returns null when nothing matches.
        /// </summary>
        public System.Collections.Generic.Dictionary<byte, object> GetModulSettings(ushort interfaceID,ulong modulAddress)
        {
            foreach (InterfaceConfiguration iC in Interfaces) {
                if (iC.ID == interfaceID) {
                     foreach (ModulConfiguration mC in iC.Modules) {
                        if (mC.Address == modulAddress)
                            return mC.Settings;
                    }
                }
            }
            
            return null;
        }

        #region ISerializeMfc Member

        public void Serialize(SerializeMfc serializer, Stream stream)
        {

            stream.WriteByte(SerializeVersion);

            serializer.Serialize(stream, VirtualConnections);

            int iCount = Interfaces.Count;
            // The count is written before the interfaces so DeSerialize knows how many to read.
            serializer.SerializeCount(stream, (uint)iCount);
            foreach (InterfaceConfiguration iC in Interfaces) {
                serializer.Serialize(stream, iC);
            }

        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();

            switch (version)
            {
                case 1:
                    // Reads into the existing objects. Interfaces are appended to the current list
                    // rather than replacing it, so deserializing into a filled instance adds to
                    // what is there.
                    serializer.DeSerialize(stream, VirtualConnections);
                    uint iCount = serializer.DeSerializeCount(stream);

                    for (int i = 0; i < iCount; i++)
                    {
                        InterfaceConfiguration iC = new InterfaceConfiguration();
                        serializer.DeSerialize(stream, iC);
                        Interfaces.Add(iC);
                    }

                    break;
                // Any version byte other than 1 throws before anything else is read.
                default: throw new NotSupportedException("unbekannte Version : " + version.ToString());

            }
        }
        #endregion
    }
}
