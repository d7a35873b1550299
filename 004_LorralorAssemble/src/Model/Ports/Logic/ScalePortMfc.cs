/*
 * Maps the numeric value on the Input connector through the point list ScaleList and publishes the
 * result on Current. A new Input value, routed through ConnectorValueChanged, and a configuration
 * change both end in ComputeResult, which picks the conversion by ConfigType. ScaleList is written
 * to the stream ahead of the base class state, so its points survive serialization.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic;

public class ScalePortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
{
    /// <summary>
    /// The numeric values match the connector IDs passed to the PortConnector constructors below.
    /// </summary>
    public enum Connectors : byte
    {
        Current = 1,
        Input = 11
    }

    /// <summary>
    /// Written first by Serialize and checked by DeSerialize; only version 1 can be read back.
    /// </summary>
    private byte serializeVersion = 1;
    public Lorralor.Assemble.Model.Connect.PortConnector Input;
    public Lorralor.Assemble.Model.Ports.ScaleValueList ScaleList = new ScaleValueList();
    public ScalePortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Scale)
    {
        Current = new Lorralor.Assemble.Model.Connect.PortConnector(this, 1, false, true, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        Current.CanChangeLimits = false;
        // A configuration change recomputes Current at once, so a new ConfigType takes effect
        // without waiting for the next Input value.
        ConfigChanged += OnConfigChanged;
        Input = new Lorralor.Assemble.Model.Connect.PortConnector(this, 11, true, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        Input.CanChangeLimits = false;
        Input.IsImportantForLogic = true;
        ConnectorList.Add(Current);
        ConnectorList.Add(Input);
    }

    public override void Dispose()
    {
        ConfigChanged -= OnConfigChanged;
        DisposeConnector(ref Input);
        base.Dispose();
    }
    public override void ConnectorValueChanged(Lorralor.Assemble.Model.Connect.PortConnector connector)
    {
        // The finally below releases the lock even when the base call or the computation throws;
        // the exception is reported, not rethrown.
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            base.ConnectorValueChanged(connector);
            // The cast to object forces a reference comparison, so only the Input connector
            // instance itself triggers a recompute.
            if ((object)connector == Input)
            {
                OnInputChanged(connector);
            }
        }
        catch (Exception exc)
        {
            Lorralor.Assemble.Model.Communication.MsgMfc.SendCVCException(connector, exc);
        }
        finally
        {
            Monitor.Exit(LockObject);
        }
    }
    private void OnInputChanged(object c)
    {
        ComputeResult();
    }
    private void OnConfigChanged(object c)
    {
        ComputeResult();
    }
    public override void ComputeResult()
    {
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            // While the port is not enabled, Current keeps its previous value; the finally block
            // still releases the lock after this return.
            if (!FreigabeEuI)
                return;
            // At least two scale points are needed; with fewer, or with no Input value, Current is
            // set to FaultyComputation.
            if (Input.Value.HasValue && ScaleList.Count > 1)
            {
                switch (ConfigType)
                {
                    // ConfigType 0 uses ConvertLine and 1 uses ConvertValue, both rounded to
                    // Current's decimal places; any other ConfigType yields FaultyComputation.
                    case 0:
                        Current.Value = ScaleList.ConvertLine(Input.Value.Value, Current.DecimalPlaces);
                        if (Trace)
                            Lorralor.Assemble.Model.Communication.MsgMfc.SendTraceMessage(this, "New Value: " + Current.Value.ToString() + " <= " + Input.Value.ToString() + "");
                        break;
                    case 1:
                        Current.Value = ScaleList.ConvertValue(Input.Value.Value, Current.DecimalPlaces);
                        if (Trace)
                            Lorralor.Assemble.Model.Communication.MsgMfc.SendTraceMessage(this, "New Value: " + Current.Value.ToString() + " <= " + Input.Value.ToString() + "");
                        break;
                    default:
                        Current.Value = NullReasons.FaultyComputation;
                        break;
                }
            }
            else
            {
                Current.Value = NullReasons.FaultyComputation;
            }
        }
        catch (Exception exc)
        {
            Lorralor.Assemble.Model.Communication.MsgMfc.SendCRException(this, exc);
        }
        finally
        {
            Monitor.Exit(LockObject);
        }
    }

    public void Serialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        // Order matters: version byte, ScaleList, then base state; DeSerialize reads them back in
        // the same order.
        stream.WriteByte(serializeVersion);
        serializer.Serialize(stream, ScaleList);
        base.Serialize(serializer, stream);
    }

    public void DeSerialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        // ReadByte returns -1 at the end of the stream, which the cast turns into 255, so an empty
        // stream also ends in NotSupportedException.
        byte ver = (byte)stream.ReadByte();
        if (ver == 1)
        {
            serializer.DeSerialize(stream, ScaleList);
            base.DeSerialize(serializer, stream);
        }
        else
        {
            throw new NotSupportedException("Falsche version: " + ver.ToString());
        }
    }
}
