using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Torvonix;
using System.Threading;
using Xunit;

// Module ports of a Torvonix RS485 module in a running schema. The interface names a serial device that
// is not there, so ToComPort gives the NoComPort and the ports do their own part of the job.
public class ModulePortTests
{
    private static T Run<T>(PortTypes type, ushort modulType, System.Action<T> configure = null) where T : BasicPortBaseMfc
    {
        ushort address = 0;
        SchemaMfc schema = RunningSchema.Load(s =>
        {
            CommunicationInterface ci = new CommunicationInterface(s) { Type = CommunicationInterfaceTypes.Torvonix, IsActive = true };
            ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, "/dev/null-modtest");
            s.Interfaces.Add(ci);
            AnyModulMfc modul = new AnyModulMfc(s) { Address = 1, ModulType = modulType, IsActive = true, ConnectionObject = ci };
            s.ModulesMfc.Add(modul);
            T port = (T)s.PortFactory.CreatePort(type, s.FunctionBlock, 65535);
            port.SetModul(modul, 1);
            if (configure != null)
            {
                configure(port);
            }
            address = port.FBAddress;
        });
        Assert.IsType<Lorralor.Assemble.Model.Communication.Torvonix.NoComPort>(schema.ComPorts[0]);
        return (T)schema.FunctionBlock.FindFBAddress(address);
    }

    [Fact]
    public void RelaisRunsForItsRuntimeAfterTheDelayOff()
    {
        RelaisPortMfc relais = Run<RelaisPortMfc>(PortTypes.Relais, (ushort)ModulTypes.TorvonixRelais, p => { p.DelaySEC = 1; p.RuntimeSEC = 1; });
        try
        {
            RunningSchema.WaitFor(() => relais.Current.Value == (DoubleN)100.0, 5);
            RunningSchema.WaitFor(() => relais.Current.Value == (DoubleN)0.0, 5);
        }
        finally
        {
            LogicPortTests.Stop(relais);
        }
    }

    // The relay's module was taken out of the schema, so the loaded port has none.
    [Fact]
    public void RelaisWithoutItsModuleRunsForItsRuntime()
    {
        RelaisPortMfc relais = Run<RelaisPortMfc>(PortTypes.Relais, (ushort)ModulTypes.TorvonixRelais, p =>
        {
            p.DelaySEC = 1;
            p.RuntimeSEC = 1;
            p.FunctionBlock.Schema.ModulesMfc.Remove(p.Modul);
        });
        Assert.Null(relais.Modul);
        try
        {
            RunningSchema.WaitFor(() => relais.Current.Value == (DoubleN)100.0, 5);
            RunningSchema.WaitFor(() => relais.Current.Value == (DoubleN)0.0, 5);
        }
        finally
        {
            LogicPortTests.Stop(relais);
        }
    }

    [Fact]
    public void TimeRelaisSwitchesOnAfterItsDelayAndKeepsAManualValue()
    {
        TimeRelaisPortMfc relais = Run<TimeRelaisPortMfc>(PortTypes.TimeRelais, (ushort)ModulTypes.TorvonixRelais,
            p => p.FindConnector((byte)TimeRelaisPortMfc.Connectors.Verzoegerung).Value = (DoubleN)1.0);
        try
        {
            relais.Input.Value = relais.Input.Max;
            Thread.Sleep(300);
            Assert.Equal((DoubleN)0.0, relais.Current.Value);
            RunningSchema.WaitFor(() => relais.Current.Value == relais.Current.Max, 5);
            RunningSchema.Settle();
            relais.ManualModeIsActive = true;
            relais.ManualModeStatus = true;
            RunningSchema.Settle();
            relais.Current.Value = relais.Current.Min;
            RunningSchema.Settle();
            Assert.Equal(relais.Current.Min, relais.Current.Value.Value);
        }
        finally
        {
            LogicPortTests.Stop(relais);
        }
    }

    [Fact]
    public void PhasePortsPairedOnlyOneOfTwoSwitchEachOtherOffUntilCleared()
    {
        PhasePortMfc first = Run<PhasePortMfc>(PortTypes.Phase, (ushort)ModulTypes.TorvonixRelais, p =>
        {
            PhasePortMfc partner = (PhasePortMfc)p.FunctionBlock.Schema.PortFactory.CreatePort(PortTypes.Phase, p.FunctionBlock, 65535);
            partner.SetModul(p.Modul, 2);
            p.CurrentPortMode = KombiPortModes.Only1Of2;
            p.CurrentKombiMAddress = 2;
        });
        PhasePortMfc second = (PhasePortMfc)first.Modul.FindMAddress(2);
        try
        {
            second.Current.Value = (DoubleN)100.0;
            RunningSchema.Settle();
            first.Current.Value = (DoubleN)60.0;
            RunningSchema.WaitFor(() => second.Current.Value == (DoubleN)0.0);
            first.CurrentPortMode = KombiPortModes.Clear;
            second.Current.Value = (DoubleN)100.0;
            RunningSchema.Settle();
            Assert.Equal(new[] { 60.0, 100.0 }, new[] { first.Current.Value.Value, second.Current.Value.Value });
        }
        finally
        {
            LogicPortTests.Stop(first);
        }
    }

    [Fact]
    public void TimePhaseSwitchesOffAfterItsLongestOnTime()
    {
        TimePhasePortMfc phase = Run<TimePhasePortMfc>(PortTypes.TimePhase, (ushort)ModulTypes.TorvonixPhase,
            p => p.FindConnector((byte)TimePhasePortMfc.Connectors.OnTimeMax).Value = (DoubleN)1.0);
        try
        {
            phase.Input.Value = phase.Input.Max;
            RunningSchema.WaitFor(() => phase.Current.Value == phase.Current.Max, 5);
            RunningSchema.WaitFor(() => phase.Current.Value == phase.Current.Min, 5);
        }
        finally
        {
            LogicPortTests.Stop(phase);
        }
    }

    // Below its set temperature the mixing valve drives warmer for one step (a share of its run time), then waits.
    [Fact]
    public void MixingDrivesWarmerForAStepOfItsRunTime()
    {
        MixingPortMfc mixing = Run<MixingPortMfc>(PortTypes.Mixing, (ushort)ModulTypes.TorvonixAnalogMix, p =>
        {
            p.Laufzeit.Value = (DoubleN)10.0;
            p.SollTemp.Value = (DoubleN)50.0;
        });
        try
        {
            mixing.Current.Value = (DoubleN)40.0;
            RunningSchema.WaitFor(() => mixing.Waermer.Value == mixing.Waermer.Max, 5);
            RunningSchema.WaitFor(() => mixing.Waermer.Value == mixing.Waermer.Min, 5);
        }
        finally
        {
            LogicPortTests.Stop(mixing);
        }
    }
}
