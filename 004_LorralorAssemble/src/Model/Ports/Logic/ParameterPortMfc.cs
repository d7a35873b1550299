/*
 * Provides a parameter port with a single Current connector that accepts Number or Boolean values
 * and is sent to flash. The port's internal enable connector is taken out of its connector list
 * while the port is alive. Value changes only produce an optional trace message, enable changes
 * are ignored, and serialization writes a version byte before the base data and reads back only
 * version 1.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    #region Connectors

    public class ParameterPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        public enum Connectors : byte
        {
            /// <summary>
            /// Zustand. Value is 3_1 (I_1).
            /// Input.
            /// </summary>
            Current = 1,
        }
        private byte SerializeVersion = 1;
        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="fb"></param>
        /// <param name="iFBAddress">Functionblock-Adresse</param>
        public ParameterPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Parameter)
        {
            this.Current = new PortConnector(this, (byte)Connectors.Current,
                                               true, true,
                                               PortConnectorValueTypes.Number);
            Current.Send2Flash = true;
            Current.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean };
            // After this the port lists only Current. Dispose adds FreigabeIntern back before
            // base.Dispose.
            this.ConnectorList.Remove(base.FreigabeIntern);
            this.ConnectorList.Add(this.Current);
        }

        /// <summary>
        /// Ressourcen freigeben.
        /// </summary>
        public override void Dispose()
        {
            // Undoes the removal made in the constructor before the base releases its connectors.
            this.ConnectorList.Add(FreigabeIntern); // Blockiert bisher die Verbindungserstellung
            base.Dispose(); // Einklinken bei den verursachenden
        }

        /// <summary>
        /// Handles the change of PropValues of a connector.
        /// </summary>
        /// <param name="connector">Changed connector.</param>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            base.ConnectorValueChanged(connector);

            if (this.Trace)
            {
                // The label is fixed text whatever connector changed; only connector.Value varies.
                MsgMfc.SendTraceMessage(this, "Set by App: MinTempOut: " + connector.Value.ToString());
            }
        }

        /// <summary>
        /// Left empty, so changes of the enable input have no effect on this port.
        /// </summary>
        public override void OnFreigabeChanged()
        {
        }

        #endregion

        #region ISerialize Members

        /// <summary>
        /// Serialisierung
        /// </summary>
        /// <param name="serializer">Serializer</param>
        /// <param name="stream">Stream</param>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Writes the version byte first; DeSerialize checks it before handing the stream to
            // the base.
            int version = (int)this.SerializeVersion;
            stream.WriteByte((byte)version);
            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// De-Serialisierung
        /// </summary>
        /// <param name="serializer">serializer</param>
        /// <param name="stream">Stream</param>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte gives -1, which becomes 255 after the cast and raises
            // NotSupportedException.
            byte version = (byte)stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw (new NotSupportedException("Packet version not supported: " + version.ToString()));
            }
        }

        #endregion
    }
}
