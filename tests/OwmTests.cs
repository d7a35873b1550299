using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Communication.OpenWeaterMap;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Stubs;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // An Owm port against the OpenWeatherMap stand-in (stubs/OwmServer.cs) on 127.0.0.1.
    public class OwmTests
    {
        [Fact]
        public void OutputsAreFilledFromTheWeatherService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var server = new OwmServer(port) { TemperatureCelsius = 7.5, Humidity = 81, Pressure = 998 })
            {
                OwmWebServiceClient.UrlHead = server.Url;
                int address = 0;
                SchemaMfc schema = RunningSchema.Load(s =>
                {
                    s.OwmAppId = "appid-of-the-test";
                    s.Longitude = 11.58;
                    s.Latitude = 48.14;
                    address = s.PortFactory.CreatePort(PortTypes.Owm, s.FunctionBlock, 65535).FBAddress;
                });
                try
                {
                    var owm = (OwmPortMfc)schema.FunctionBlock.FindFBAddress(address);
                    RunningSchema.WaitFor(() => owm.FindConnector(16).Value.HasValue, 30);
                    Assert.Equal(new double[] { 7.5, 81, 998 }, new[] { owm.FindConnector(16).Value.Value, owm.FindConnector(19).Value.Value, owm.FindConnector(20).Value.Value });
                    Assert.Contains("appid=appid-of-the-test", server.LastQuery);
                }
                finally
                {
                    schema.Stop();
                }
            }
        }
    }
}
