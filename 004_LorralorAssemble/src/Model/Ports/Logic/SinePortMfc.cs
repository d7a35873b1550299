/*
 * Generates a sine wave between MinValue and MaxValue on Current, advancing one step per
 * GetPortValue call. TimePeriod sets how many calls one full cycle takes, and phase, kept in
 * degrees, carries the position between calls. A change to MinValue, MaxValue or TimePeriod,
 * arriving through ConnectorValueChanged, restarts the wave at phase 0 and computes a value at
 * once; the min and max changes also move Current's limits to match. Only the version byte and
 * base state are serialized, so phase is not stored.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic;

public class SinePortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc
{
    public enum Connectors : byte
    {
        Current = 1, Freigabe = 2, MaxValue = 11, MinValue = 12, TimePeriod = 13
    }

    /// <summary>
    /// Position in the cycle in degrees; set to 0 on every parameter change and advanced by 360 /
    /// TimePeriod per computed value.
    /// </summary>
    private double phase;
    private byte serializeVersion = 1;
    public Lorralor.Assemble.Model.Connect.PortConnector MaxValue;
    public Lorralor.Assemble.Model.Connect.PortConnector MinValue;
    public Lorralor.Assemble.Model.Connect.PortConnector TimePeriod;
    public SinePortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Sine)
    {
        Current = new Lorralor.Assemble.Model.Connect.PortConnector(this, 1, false, true, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        Current.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        Current.CanChangeLimits = false;
        MinValue = new Lorralor.Assemble.Model.Connect.PortConnector(this, 12, false, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        MinValue.Send2Flash = true;
        MinValue.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        MaxValue = new Lorralor.Assemble.Model.Connect.PortConnector(this, 11, false, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        MaxValue.Send2Flash = true;
        MaxValue.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        TimePeriod = new Lorralor.Assemble.Model.Connect.PortConnector(this, 13, false, false, Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number);
        TimePeriod.Send2Flash = true;
        TimePeriod.AlternateValueTypes = new Lorralor.Assemble.Model.Connect.PortConnectorValueTypes[] { Lorralor.Assemble.Model.Connect.PortConnectorValueTypes.Number };
        ConnectorList.Add(Current);
        ConnectorList.Add(MinValue);
        ConnectorList.Add(MaxValue);
        ConnectorList.Add(TimePeriod);
    }

    public override void Dispose()
    {
        DisposeConnector(ref MinValue);
        DisposeConnector(ref MaxValue);
        DisposeConnector(ref TimePeriod);
        base.Dispose();
    }

    public override void ConnectorValueChanged(Lorralor.Assemble.Model.Connect.PortConnector connector)
    {
        Lorralor.Assemble.Model.Compatibility.MonitorExt.Enter2(LockObject, this);
        try
        {
            base.ConnectorValueChanged(connector);
            if ((object)connector == MinValue)
            {
                OnMinValueChanged(connector);
            }
            else if ((object)connector == MaxValue)
            {
                OnMaxValueChanged(connector);
            }
            else if ((object)connector == TimePeriod)
            {
                OnTimePeriodChanged(connector);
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
    private void OnMinValueChanged(object c)
    {
        // Current's lower limit follows MinValue while its upper limit and decimal places are
        // kept; an empty MinValue leaves the limits alone but still restarts the wave.
        if (MinValue.Value.HasValue)
        {
            Current.SetValueTypeOrLimits(Current.ValueType, MinValue.Value.Value, Current.Max, Current.DecimalPlaces, false);
        }
        phase = 0d;
        // Computing right away shows the new parameter without waiting for the next GetPortValue
        // call, and uses up the first step from phase 0.
        GetPortValue();
    }
    private void OnMaxValueChanged(object c)
    {
        if (MaxValue.Value.HasValue)
        {
            // Mirror of the MinValue case: only the upper limit of Current is moved.
            Current.SetValueTypeOrLimits(Current.ValueType, Current.Min, MaxValue.Value.Value, Current.DecimalPlaces, false);
        }
        phase = 0d;
        GetPortValue();
    }
    private void OnTimePeriodChanged(object c)
    {
        phase = 0d;
        GetPortValue();
    }

    public void Serialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        stream.WriteByte(serializeVersion);
        base.Serialize(serializer, stream);
    }

    public void DeSerialize(Lorralor.Assemble.Model.Serializer.SerializeMfc serializer, System.IO.Stream stream)
    {
        // A -1 from ReadByte at the end of the stream becomes 255 and is rejected like any unknown
        // version.
        byte ver = (byte)stream.ReadByte();
        if (ver == 1)
        {
            base.DeSerialize(serializer, stream);
        }
        else
        {
            throw new NotSupportedException("Falsche version: " + ver.ToString());
        }
    }
    public override bool GetPortValue()
    {
        // Returns false only when the port is not enabled; every other path, including missing
        // inputs, sets Current and returns true.
        if (!FreigabeEuI)
        {
            return false;
        }
        if (TimePeriod.Value.HasValue)
        {
            if (MaxValue.Value.HasValue)
            {
                if (MinValue.Value.HasValue)
                {
                    // The phase is truncated to whole degrees before the sine is taken, so
                    // fractional steps accumulate only in phase itself.
                    int phi = (int)phase;
                    // rs is half the span, so Min + rs is the midline and the output swings rs
                    // above and below it. Example: Min 0, Max 10 gives rs 5 and values from 0 to
                    // 10 around 5.
                    double rs = (MaxValue.Value.Value - MinValue.Value.Value) / 2;
                    Current.Value = MathMfc.Round(MinValue.Value.Value + (rs + MathMfc.Sinus(phi) * rs), Current.DecimalPlaces);
                    // Example: TimePeriod 4 steps by 90 degrees, giving phases 0, 90, 180, 270,
                    // 360, and then 450 wraps to 90; because the test is strictly greater than
                    // 360, the value at 360 is produced before wrapping.
                    phase += 360d / TimePeriod.Value.Value;
                    if (phase > 360d)
                    {
                        phase -= 360d;
                    }
                    return true;
                }
            }
        }
        // Reached when any of TimePeriod, MaxValue or MinValue has no value.
        Current.Value = NullReasons.FaultyComputation;
        return true;
    }
}
