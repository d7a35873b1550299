using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

// Logic ports in a running schema. Spec "id=v" sets connector id in the saved schema (parameter, unlinked input);
// "id<v,w" links a Parameter port to input id and sets v, then w, in the running schema (one link per token).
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
                string[] kv = token.Split('=', '<');
                PortConnector pc = port.FindConnector(byte.Parse(kv[0]));
                double[] values = kv[1].Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                if (token.Contains('='))
                {
                    pc.GetModusValue().Value = (DoubleN)values[0];
                    continue;
                }
                var source = (ParameterPortMfc)s.PortFactory.CreatePort(PortTypes.Parameter, s.FunctionBlock, 65535);
                source.Current.SetValueTypeAndLimitsLike(pc);
                new PortConnectionMfc(s.FunctionBlock, source.Current, pc, new PortConnectionValues());
                feeds.Add(Tuple.Create(source.FBAddress, values));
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

    internal static void Stop(PortBaseMfc port)
    {
        port.FunctionBlock.Schema.Stop();
    }

    [Theory]
    [InlineData(PortTypes.Boolean, 0, "11<1 11<1 11<0", 1, 0.0)]
    [InlineData(PortTypes.Boolean, 1, "11<1 11<0", 1, 1.0)]
    [InlineData(PortTypes.Boolean, 2, "11<1 11<1", 1, 0.0)]
    [InlineData(PortTypes.Compute, 3, "11<10 12<4", 1, 2.5)]
    [InlineData(PortTypes.Compare, 0, "13=1 14=-1 11<5 12<3", 15, 1.0)]
    public void InputsGiveOutput(PortTypes type, byte config, string spec, byte output, double expected)
    {
        PortBaseMfc port = Run<PortBaseMfc>(type, config, spec);
        try
        {
            RunningSchema.WaitFor(() => port.FindConnector(output).Value == (DoubleN)expected, 3);
        }
        finally
        {
            Stop(port);
        }
    }
}
