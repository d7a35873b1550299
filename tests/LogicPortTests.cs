using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

// Logic ports in a running schema. Spec "id=v" sets connector id in the saved schema (parameter, unlinked input);
// "id<v,w" links a Parameter port to input id and sets v, then w, in the running schema (one link per token);
// "id>" links output id to a Parameter port.
public class LogicPortTests
{
    internal static T Run<T>(PortTypes type, byte config, string spec, Action<T> configure = null) where T : PortBaseMfc
    {
        ushort address = 0;
        var feeds = new List<Tuple<ushort, double[]>>();
        SchemaMfc schema = RunningSchema.Load(s =>
        {
            T port = (T)s.PortFactory.CreatePort(type, s.FunctionBlock, 65535);
            port.ConfigType = config;
            configure?.Invoke(port);
            address = port.FBAddress;
            foreach (string token in spec.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = token.Split('=', '<', '>');
                PortConnector pc = Enumerable.Range(0, port.ConnectorList.Count).Select(i => port.ConnectorList.Get(i).Connector).First(c => c.ConID == byte.Parse(kv[0]));
                var other = kv[1] == "" || token.Contains('<') ? (ParameterPortMfc)s.PortFactory.CreatePort(PortTypes.Parameter, s.FunctionBlock, 65535) : null;
                if (kv[1] == "")
                {
                    other.Current.SetValueTypeAndLimitsLike(pc);
                    new PortConnectionMfc(s.FunctionBlock, pc, other.Current, new PortConnectionValues());
                    continue;
                }
                double[] values = kv[1].Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                if (token.Contains('='))
                {
                    pc.GetModusValue().Value = (DoubleN)values[0];
                    continue;
                }
                other.Current.SetValueTypeAndLimitsLike(pc);
                new PortConnectionMfc(s.FunctionBlock, other.Current, pc, new PortConnectionValues());
                feeds.Add(Tuple.Create(other.FBAddress, values));
            }
        });
        foreach (var feed in feeds)
        {
            foreach (double v in feed.Item2)
            {
                schema.FunctionBlock.FindFBAddress(feed.Item1).Current.Value = (DoubleN)v;
                Idle();
            }
        }
        return (T)schema.FunctionBlock.FindFBAddress(address);
    }

    internal static void Idle()
    {
        RunningSchema.WaitFor(() => Processor.LogicQueue.Count == 0);
        Thread.Sleep(30);
    }

    internal static void Expect(PortConnector pc, DoubleN expected, int seconds = 3)
    {
        for (int i = 0; i < seconds * 20 && pc.Value != expected; i++) { Thread.Sleep(50); }
        Assert.Equal(expected.ToString(), pc.Value.ToString());
    }

    internal static void Stop(PortBaseMfc port)
    {
        port.FunctionBlock.Schema.Stop();
    }

    [Theory]
    [InlineData(PortTypes.Boolean, 0, "11<1 11<1 11<0", 1, 0.0)]
    [InlineData(PortTypes.Boolean, 1, "11<1 11<0", 1, 100.0)]
    [InlineData(PortTypes.Boolean, 2, "11<1 11<1", 1, 0.0)]
    [InlineData(PortTypes.Compute, 3, "11<10 12<4", 1, 2.5)]
    [InlineData(PortTypes.Compare, 0, "13=1 14=-1 11<5 12<3", 15, 100.0)]
    [InlineData(PortTypes.Convert, 0, "14=0 15=10 16=0 17=100 11<2.5", 1, 25.0)]
    [InlineData(PortTypes.Hysterese, 0, "12=1 11<10,10.5", 1, 10.0)]
    [InlineData(PortTypes.MinMax, 0, "11<3 11<8 11<5", 1, 8.0)]
    [InlineData(PortTypes.Switch, 0, "11=2 32<5 33<7", 1, 7.0)]
    [InlineData(PortTypes.Emsel, 0, "33=100 48<5 49<7", 1, 7.0)]
    [InlineData(PortTypes.Mux, 0, "11=2 1<9", 33, 9.0)]
    [InlineData(PortTypes.Memory, 3, "11<1 1<42", 32, 42.0)]
    [InlineData(PortTypes.Bit, 0, "32=0 33=1 34=2 1<5", 50, 100.0)]
    [InlineData(PortTypes.Parameter, 0, "1<4", 1, 4.0)]
    [InlineData(PortTypes.FlipFlop, 0, "11<100,0 12<100", 1, 0.0)]
    [InlineData(PortTypes.FlipFlop, 2, "13<5 11<100", 1, 5.0)]
    [InlineData(PortTypes.Summary, 0, "12=1 15=2 11<10,13,15", 14, 10.0)]
    [InlineData(PortTypes.Kwh, 0, "12=0.5 15=60 16=40 11<0,10", 14, 0.116)]
    [InlineData(PortTypes.UpDownCounter, 0, "11=2 16=10 17=13 1<0,1,0,1", 14, 12.0)]
    [InlineData(PortTypes.Heatlin, 0, "12=-10 13=20 14=20 15=60 11<5", 1, 40.0)]
    [InlineData(PortTypes.Heating, 0, "12=20 13=1 14=0 15=25 16=40 20<100 11<-10", 1, 40.0)]
    [InlineData(PortTypes.Heatout, 0, "15=25 16=1 20=0 27=20 26=40 24<100 11<-10", 23, 100.0)]
    [InlineData(PortTypes.Color, 0, "11<1 12<2 13<3", 1, 66051.0)]
    [InlineData(PortTypes.Cascade, 0, "1<1", 32, 100.0)]
    [InlineData(PortTypes.PID, 0, "11=1 12=0 13=0 14=20 22=10 1<10", 15, 8.0)]
    [InlineData(PortTypes.Valve, 0, "11=1 12=0 13=0 14<20 1<10,11", 15, 9.0)]
    [InlineData(PortTypes.Priority, 0, "11=10 12=10 64=80 32<60 1<70", 16, 1.0)]
    [InlineData(PortTypes.Priority, 0, "64=80 32<60 1<70,0", 48, 0.0)]
    [InlineData(PortTypes.Mixing2, 0, "11=10 12=1 18=1 14<50 1<20,20", 15, 100.0)]
    [InlineData(PortTypes.Cascade2, 0, "14=60 32> 1<50,49", 32, 100.0)]
    [InlineData(PortTypes.Licht, 0, "1=100 11=500 25=50 19=25 20=0 17=0.1 13<1", 15, 100.0)]
    public void InputsGiveOutput(PortTypes type, byte config, string spec, byte output, double expected)
    {
        Check<PortBaseMfc>(type, config, spec, output, expected);
    }

    internal static void Check<T>(PortTypes type, byte config, string spec, byte output, DoubleN expected, Action<T> configure = null, int seconds = 3) where T : PortBaseMfc
    {
        T port = Run(type, config, spec, configure);
        try
        {
            Expect(port.FindConnector(output), expected, seconds);
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void MonoflopFallsBackAfterItsOnTime() => Check<PortBaseMfc>(PortTypes.FlipFlop, 3, "14=1 13=7 16=3 11<100", 1, 3.0, seconds: 4);

    [Fact]
    public void AstableFlipFlopAlternates()
    {
        PortBaseMfc port = Run<PortBaseMfc>(PortTypes.FlipFlop, 4, "14=1 15=1 13=7 16=3 11<100");
        try
        {
            Expect(port.Current, 3.0, 3);
            Expect(port.Current, 7.0, 3);
        }
        finally
        {
            Stop(port);
        }
    }

    [Theory]
    [InlineData(PortTypes.Delay, "12=1 11<5", 5.0)]
    [InlineData(PortTypes.Timer, "17=1 11<100", 100.0)]
    [InlineData(PortTypes.Event, "17=1 11<100", 100.0)]
    public void TimedPortFollowsItsInputLater(PortTypes type, string spec, double expected)
    {
        PortBaseMfc port = Run<PortBaseMfc>(type, 0, spec);
        try
        {
            Assert.NotEqual(expected.ToString(), port.Current.Value.ToString());
            Expect(port.Current, expected, 4);
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void SineRunsBetweenMinAndMax() => Check<PortBaseMfc>(PortTypes.Sine, 0, "11=10 12=0 13=4", 1, 10.0, p => p.GetValueInterval = 1, 5);

    [Fact]
    public void TextJoinsItsBytes() => Check<PortBaseMfc>(PortTypes.Text, 1, "32<72 33<105", 1, new DoubleN("Hi"));

    [Fact]
    public void LanSendsItsTextOverTcp()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int portNo = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            var received = System.Threading.Tasks.Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                    return new System.IO.StreamReader(client.GetStream()).ReadToEnd();
            });
            Check<PortBaseMfc>(PortTypes.Lan, 1, "12=" + portNo + " 1<100", 14, 100.0, p =>
            {
                p.FindConnector(11).GetModusValue().Value = new DoubleN("127.0.0.1");
                p.FindConnector(13).GetModusValue().Value = new DoubleN("hello");
            });
            Assert.True(received.Wait(3000));
            Assert.Equal("hello", received.Result);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void MessageGoesIntoTheMessagePack()
    {
        PortBaseMfc port = Run<PortBaseMfc>(PortTypes.Message, 1, "32<7 1<0,100", p => p.FunctionBlock.Schema.SendMessage2Online = true);
        try
        {
            MessagePack pack = port.FunctionBlock.Packs.OnlineMessagePack;
            MessageItem item = null;
            RunningSchema.WaitFor(() =>
            {
                for (MessageItem m = pack.Dequeue(); m != null && item == null; m = pack.Dequeue())
                    item = m.FBAddress == port.FBAddress ? m : null;
                return item != null;
            });
            Assert.Equal(new[] { "7" }, item.MessageText);
        }
        finally
        {
            Stop(port);
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void LocalHistorySendsItsSourcesOnTrigger(ushort multiIos)
    {
        PortBaseMfc port = Run<PortBaseMfc>(PortTypes.History, 0, "1<5 12<100", p => { p.FunctionBlock.Schema.SendHistory2Online = true; p.ConnectorCount = multiIos; });
        try
        {
            DataPack pack = port.FunctionBlock.Packs.OnlineHistoryPack;
            pack.Clear();
            port.FindConnector(12).Value = 0.0;
            RunningSchema.WaitFor(() => pack.Count == 2, 3);
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void SunRisesBeforeItSets()
    {
        SunPortMfc port = Run<SunPortMfc>(PortTypes.Sun, 0, "", p => { p.FunctionBlock.Schema.Latitude = 48.1; p.FunctionBlock.Schema.Longitude = 11.6; });
        try
        {
            RunningSchema.WaitFor(() => port.Sunrise.Value.HasValue && port.Sunrise.Value < port.Sunset.Value, 3);
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void FilePortWritesAndReadsItsPinFile()
    {
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "logtest-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(folder);
        string pin = System.IO.Path.Combine(folder, "value");
        System.IO.File.WriteAllText(pin, "0");
        try
        {
            Func<PinDirection, FilePinHandle> handle = d => new FilePinHandle { Name = d.ToString(), PinPath1 = pin, Direction = d, Max = 100, PinMax = 1000 };
            Check<FilePortMfc>(PortTypes.File, 0, "32<42", 33, 42.0, p =>
            {
                p.LoadFilePortConfig(new FilePortConfig { Items = new[] { handle(PinDirection.Output), handle(PinDirection.Input) } });
                p.GetValueInterval = 1;
            });
            Assert.Equal("42", System.IO.File.ReadAllText(pin).Trim());
        }
        finally
        {
            System.IO.Directory.Delete(folder, true);
        }
    }

    [System.Runtime.InteropServices.Guid("6f1c2b9e-3d4a-4e5f-9a8b-7c6d5e4f3a21")]
    public class AddPlugin
    {
        public double Add(double a, double b) => a + b;
    }

    [Fact]
    public void PluginCallsItsFunction() => Check<PluginPortMfc>(PortTypes.Plugin, 1, "32<2 33<3", 1, 5.0,
        p => Assert.True(p.ConnectorGenerator(typeof(AddPlugin).GUID, "Add")));

    [System.Runtime.InteropServices.Guid("0b7e5d2c-8f41-4a63-b2d9-5e1c7a3f6d84")]
    public class DivPlugin
    {
        public double Div(double a, double b, out double rest) { rest = a % b; return Math.Floor(a / b); }
    }

    [Fact]
    public void PluginSetsItsOutParameter() => Check<PluginPortMfc>(PortTypes.Plugin, 1, "32<7 33<3", 34, 1.0,
        p => Assert.True(p.ConnectorGenerator(typeof(DivPlugin).GUID, "Div")));

    [Fact]
    public void RoomiWithoutItsSensorsShowsMissingFiles() => Check<PortBaseMfc>(PortTypes.Roomi, 0, "", 11, NullReasons.PathOrFileNotExisting, p => p.GetValueInterval = 1);

    [Fact]
    public void NestedFunctionBlockComputesInside()
    {
        FunctionBlockPortMfc port = Run<FunctionBlockPortMfc>(PortTypes.FunctionBlock, 0, "11<10 12<4", p =>
        {
            var sub = new FunctionBlockMfc(p.FunctionBlock.Schema);
            sub.NewGuid();
            p.FunctionBlock.FunctionBlockList.Add(sub);
            PortBaseMfc add = p.FunctionBlock.Schema.PortFactory.CreatePort(PortTypes.Compute, sub, 65535);
            foreach (byte id in new byte[] { 1, 11, 12 })
            {
                add.ConnectorList.FindConnectorEntryByConID(id).IsFBInput = id != 1;
                add.ConnectorList.FindConnectorEntryByConID(id).IsFBOutput = id == 1;
            }
            p.SubFunctionBlock = sub;
        });
        try
        {
            Expect(port.SubFunctionBlock.PortListMfc.Values[0].Current, 14.0);
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void JalousieRunsToItsPositionByRunTimes()
    {
        PortBaseMfc port = Run<PortBaseMfc>(PortTypes.Jalousie, 0, "14=1 15=1 17=0");
        try
        {
            Thread.Sleep(1200);
            port.FindConnector(48).Value = 50.0;
            Expect(port.Current, 50.0, 5);
        }
        finally
        {
            Stop(port);
        }
    }

    // The position is set by hand (as the visualization sets it) while the slat angle is still unknown; a manual move
    // to that position picks no slat target.
    [Fact]
    public void JalousieSentToItsOwnPositionWithUnknownSlatsReportsNoException()
    {
        PortBaseMfc port = Run<PortBaseMfc>(PortTypes.Jalousie, 0, "14=1 15=1 17=0", p => p.FunctionBlock.Schema.SendMessage2Online = true);
        try
        {
            Thread.Sleep(1200);
            port.Current.Value = 50.0;
            port.FindConnector(48).Value = 50.0;
            Idle();
            MessagePack pack = port.FunctionBlock.Packs.OnlineMessagePack;
            for (MessageItem m = pack.Dequeue(); m != null; m = pack.Dequeue())
            {
                Assert.NotEqual(ResultTypes.ERROR, m.ResultType);
            }
        }
        finally
        {
            Stop(port);
        }
    }

    [Fact]
    public void ScaleInterpolatesItsList() => Check<ScalePortMfc>(PortTypes.Scale, 0, "11<2.5", 1, 25.0,
        p => { p.ScaleList.InsertNew(new ScaleValue(0, 0)); p.ScaleList.InsertNew(new ScaleValue(10, 100)); });

    [Fact]
    public void CalcEvaluatesItsFormula() => Check<CalcPortMfc>(PortTypes.Calc, 0, "32<3 33<4", 1, 10.0, p => p.Function = "i1 * 2 + i2");
}
