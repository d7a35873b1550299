using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Android.App;
using com.visualisierung.mobil;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.VoiceControl;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Lorralor.Assemble.Visualization.UI.Android;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    [Collection("Framework")]
    public class VoiceControlTests : IClassFixture<KeptRuntime>
    {
        const string CsId = "5d0c1a6e-7b7f-4f3b-9a51-0e8f2b6c9d12";

        // The plant as the app's visualization file holds it: the block, its parameter port and its voice command.
        static byte[] Vvs(string fbGuid, ushort address, byte conId, VoiceCommand command)
        {
            var s = new SerializeMfc(true);
            var ms = new MemoryStream();
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            W(s.SerializeString(CsId)); W(s.SerializeString("Anlage")); W(s.SerializeInt(21)); W(s.SerializeDateTime(new DateTime(2024, 5, 1)));
            W(s.SerializeString(fbGuid)); W(s.SerializeString("Heizung")); W(s.SerializeCount(0));
            W(s.SerializeCount(1));
            W(s.SerializeString("Soll")); W(s.SerializeUshort(address)); W(s.SerializeUshort((ushort)PortTypes.Parameter)); W(s.SerializeString(""));
            W(s.SerializeCount(1));
            W(s.SerializeByte(conId)); W(s.SerializeString("Current")); W(s.SerializeByte((byte)PortConnectorValueTypes.Number)); W(s.SerializeBool(true));
            W(s.SerializeDouble(0)); W(s.SerializeDouble(100));
            W(s.SerializeCount(0)); W(s.SerializeCount(0));
            W(s.SerializeCount(1)); s.Serialize(ms, command);
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress))
                zip.Write(ms.ToArray(), 0, (int)ms.Length);
            return zipped.ToArray();
        }

        [Fact]
        public void WakePhraseThenCommandSetsTheRuntimeValueAndSpeaksTheAnswer()
        {
            var schema = RunningSchema.New();
            schema.ControlSystemGuid = CsId;
            FunctionBlockMfc fb = schema.FunctionBlock;
            fb.NewGuid();
            var parameter = (ParameterPortMfc)schema.PortFactory.CreatePort(PortTypes.Parameter, fb, 65535);
            parameter.Current.SetValueTypeAndInitialLimits(PortConnectorValueTypes.Number, true);
            var command = new VoiceCommand { Text = "heating to {value} degrees", Answer = "heating set to {value} degrees", FBAddress = parameter.FBAddress, ConId = parameter.Current.ConID };
            fb.VoiceCommands.Add(command);
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                schema.Serialize(new SerializeMfc(true), stream);
                bytes = stream.ToArray();
            }

            // The app: direct connection to the runtime on this device, its plant file, voice control on.
            AppTests.Folder(AppTests.Direct + "<boolean name=\"voice\" value=\"true\" />");
            string vvs = Path.Combine(Host.Folder, "sdcard", Design.DefaultSdCardDirectory, "visualization.vvs");
            Directory.CreateDirectory(Path.GetDirectoryName(vvs));
            File.WriteAllBytes(vvs, Vvs(fb.Guid, parameter.FBAddress, parameter.Current.ConID, command));

            AppTests.StartRuntime(bytes, File.ReadAllBytes(vvs));
            try
            {
                Host.Start(typeof(Cache).Assembly);
                Cache cache = Cache.GetInstance();
                AppTests.Until(() => cache.VisualizationSchema != null && Connection.GetInstance().CommunicationClientTCP.IsConnected);
                // The free version sends no changes: the test sends them as SendChanges does behind that check.
                cache.VoiceControl.ValueSet += (sender, e) => Connection.GetInstance().CommunicationClientTCP.SendSchema();

                Host.Say("Runtime");
                Host.Say("heating to 21 degrees");
                var port = (ParameterPortMfc)GlobalsMfc.Schema.FunctionBlock.FindFBAddress(parameter.FBAddress);
                AppTests.Until(() => port.Current.Value.HasValue && port.Current.Value.Value == 21);
                Assert.Equal(21.0, port.Current.Value.Value);
                Assert.Equal(new[] { "heating set to 21 degrees" }, Host.Spoken.ToArray());

                // A sentence that is no command sets nothing and gets no answer.
                Host.Say("Runtime");
                Host.Say("heating to warm");
                Thread.Sleep(3000);
                Assert.Equal(21.0, cache.VisualizationSchema.FindPort(fb.Guid, parameter.FBAddress).FindConnector(parameter.Current.ConID).NewValue);
                Assert.Single(Host.Spoken);
            }
            finally
            {
                AppTests.Stop();
            }
        }
    }
}
