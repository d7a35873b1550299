/*
 * Passes a numeric input to Current through a dead band: Current follows Input only once the input
 * has moved at least Hysterese away from the last value passed on. A change on Input or Hysterese
 * recomputes under LockObject. With no positive band, or before Current has a value, the input is
 * copied straight through. Serialization writes a version byte ahead of the base data.
 */
using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class HysteresePortMfc : LogicPortBaseMfc, ISerializeMfc

    {
        public enum Connectors : byte { Current = 1, Input = 11, Hysterese = 12 };

        public PortConnector Input;
        public PortConnector Hysterese;

        byte CodeVersion = 1;
        public HysteresePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Hysterese)
        {
            Input = new PortConnector(this, (byte)Connectors.Input, true, false, PortConnectorValueTypes.Number);
            Input.IsImportantForLogic = true;
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Number);
            Hysterese = new PortConnector(this, (byte)Connectors.Hysterese, false, false, new PortConnectorValues(PortConnectorValueTypes.Number, 2, 0, 1000));
            ConnectorList.Add(Input);
            ConnectorList.Add(Hysterese);
            ConnectorList.Add(Current);
        }

        public override void Dispose()
        {
            DisposeConnector(ref Input);
            DisposeConnector(ref Hysterese);
            base.Dispose();
        }


        public override void ConnectorValueChanged(PortConnector connector)
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                base.ConnectorValueChanged(connector);
                // Changes to Current itself do not trigger a recompute.
                if (connector == Hysterese || connector == Input)
                {
                    ComputeResult();
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);
            }
        }

        public override void ComputeResult()
        {
            MonitorExt.Enter2(LockObject, this);
            try
            {
                // While FreigabeEuI is off or Input has no value, Current keeps its last value.
                if (FreigabeEuI && Input.Value.HasValue)
                {
                    if (Hysterese.Value.HasValueGT0 && Current.Value.HasValue)
                    {
                        // Both bounds are inclusive. With Current 20 and Hysterese 2, an input of
                        // 21.5 leaves Current at 20, while 22 or 18 is passed on.
                        if (Input.Value.Value >= (Current.Value.Value + Hysterese.Value.Value) || Input.Value.Value <= (Current.Value.Value - Hysterese.Value.Value))
                        {
                            Current.Value = Input.Value;
                            if (Trace)
                            {
                                MsgMfc.SendTraceMessage(this, ce.zs(1204827801) + Current.Value.ToString() + ce.zs(1204922087) + Hysterese.Value.ToString() + ce.zs(1204842081));
                            }
                        }
                    }
                    else
                    {
                        // With no band above zero, or with an empty Current, every input is copied
                        // unchanged.
                        Current.Value = Input.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCRException(this, ex);
            }
            finally
            {
                System.Threading.Monitor.Exit(LockObject);
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(CodeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Only version 1 is read. The end of the stream reads as 255 and is rejected, and no
            // recompute follows the load.
            byte cb = (byte)stream.ReadByte();
            if (cb == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException(ce.zs(1204921995) + cb.ToString());
            }
        }
    }
}
