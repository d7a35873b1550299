/*
 * Extends the PID controller port with a valve output connector and two flashed parameters,
 * Runtime and Interval, for the CPU-PID-010V port type. Both constructors pass
 * PortTypes.CpuPID010V to the base class. The base Init then builds the shared PID connectors but
 * leaves out Mindestdrehzahl, and InitConnectors appends the three extra connectors. A change to
 * Runtime or Interval first runs the base change handler, then triggers a recomputation and device
 * write while the port lock and the module connection lock are held. Serialization wraps the base
 * record in this class's own version byte.
 */
using System;
using System.IO;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Ports.Torvonix
{
    /// <summary>
    /// PID-Regler mit 0-10V Ventilausgang
    /// </summary>
    /// <remarks>
    /// Wird für folgende Ports benutzt >>>
    /// <br></br> CPU-PID-010V-TFS-1T
    /// <br></br> CPU-PID-010V(raw)
    /// </remarks>
    public class CpuPID010VPortMfc : CpuPIDPortMfc, ITimedGetValue, ISerializeMfc
    {
        #region <<  ENUMERATIONS  >>
        /// <summary>
        /// Connector IDs, cast to byte for each PortConnector. IDs 1 to 16 repeat the base IDs and
        /// 17 to 19 are added here. The base ID 20 is absent because this port type gets no
        /// Mindestdrehzahl connector.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            ParaP = 11,
            ParaI = 12,
            ParaD = 13,
            Temperatur = 14,
            Stroemung = 15,
            Phase = 16,
            Ventil = 17,
            Runtime = 18,
            Interval = 19
        }
        #endregion

        #region <<  FIELDS AND PROPERTIES  >>
        public PortConnector Ventil;
        public PortConnector Runtime;
        public PortConnector Interval;
        /// <summary>
        /// Version of this class's own wrapper byte. It is separate from the base class's private
        /// field of the same name, which is also written.
        /// </summary>
        private byte cDataVersion = 1;
        #endregion

        #region <<  CONSTRUCTOR  >>
        public CpuPID010VPortMfc(AnyModulMfc parent, ushort iMAddress)
            : base(parent, iMAddress, PortTypes.CpuPID010V)
        {
            InitConnectors();
        }


        public CpuPID010VPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.CpuPID010V)
        {
            InitConnectors();
        }
        #endregion

        #region <<  METHODS  >>
        /// <summary>
        /// Runs after the base constructor's Init has already filled ConnectorList, so these three
        /// connectors are appended after the base connectors.
        /// </summary>
        void InitConnectors()
        {
            Ventil = new PortConnector(this, (byte)Connectors.Ventil, false, true, new PortConnectorValues(PortConnectorValueTypes.Humidity, 2, 0, 10));
            Ventil.CanChangeLimits = false;
            Runtime = new PortConnector(this, (byte)Connectors.Runtime, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 0, 1, 250));
            Runtime.Value = 25;  //Test
            Runtime.Send2Flash = true;
            Runtime.CanChangeLimits = false;
            Runtime.IsImportantForLogic = true;
            Interval = new PortConnector(this, (byte)Connectors.Interval, false, false, new PortConnectorValues(PortConnectorValueTypes.Humidity, 1, 1, 25));
            Interval.Value = 5;
            Interval.Send2Flash = true;
            Interval.CanChangeLimits = false;
            Interval.IsImportantForLogic = true;

            ConnectorList.Add(Ventil);
            ConnectorList.Add(Runtime);
            ConnectorList.Add(Interval);
        }

        public override void Dispose()
        {
            DisposeConnector(ref Ventil);
            DisposeConnector(ref Runtime);
            DisposeConnector(ref Interval);
            base.Dispose();
        }

        //PortConnector sender wurde aur uns angeedrt
        //Weiterleiten des Wertes an das Hausautomatisierungssystem
        public override void ConnectorValueChanged(PortConnector connector)
        {
            // Takes the port lock first, then the module connection lock. The finally block
            // releases them in reverse order, even after an exception, which is reported rather
            // than rethrown.
            MonitorExt.Enter2(LockObject, this);
            MonitorExt.Enter2(Modul.ConnectionObject.LockObject, this);
            try
            {
                // The base handler enters the same two locks again and recomputes for P, I, D and
                // Temperatur, so only Runtime and Interval are handled here.
                base.ConnectorValueChanged(connector);

                if (connector == Interval || connector == Runtime) Para_ValueChanged(connector);
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                Monitor.Exit(Modul.ConnectionObject.LockObject);
                Monitor.Exit(LockObject);
            }
        }

        /// <summary>
        /// Writes this class's version 1, then the base's full record, which holds its own version
        /// 2, the base data and the port mode byte. The stream therefore starts with two version
        /// bytes in a row.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(cDataVersion);
            base.Serialize(serializer, stream);
        }

        /// <summary>
        /// Because the class re-implements ISerializeMfc, calls through the interface land here
        /// rather than in the base method. A -1 from ReadByte at end of stream casts to 255 and is
        /// rejected like any other unknown version.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte bVersion = (byte)stream.ReadByte();
            switch (bVersion)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException("Serialize: DataVersion: " + bVersion.ToString());
            }
        }
        #endregion
    }
}
