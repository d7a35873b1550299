using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

namespace Lorralor.Assemble.Tests
{
    // The runtime started as RuntimeService starts it (by OnlineTests, same collection), reached on port
    // 50000 with the protocol's own framing and encryption; the licence service is its stand-in.
    [Collection("Framework")]
    public class LicenseTests
    {
        [Fact]
        public void RuntimeStoresAKeySentToItButTheLicenceServiceRefusesIt()
        {
            RuntimeHelpers.RunClassConstructor(typeof(OnlineTests).TypeHandle);
            SerializeMfc serializer = new SerializeMfc(true);
            string url = LicenseKey.ServiceUrl;
            using (global::Stubs.LicenseService service = new global::Stubs.LicenseService(18731))
            {
                LicenseKey.ServiceUrl = "http://127.0.0.1:18731/License/LicenseService.asmx";
                try
                {
                    RuntimeLink link = new RuntimeLink();
                    Assert.Equal(2u, serializer.DeSerializeCount(link.Ask(MessageType.ComVersionRequest, serializer.SerializeCount(2), MessageType.ComVersionResponse)));
                    link.Ask(MessageType.LicenseData, serializer.SerializeByteArray(new byte[] { 1, 2, 3 }), MessageType.DataReceivedOk);
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(FlashMfc.VolumeName + "/license.key"));
                    Assert.Contains("<key>AQID</key>", service.LastRequest);

                    PointsInformation points = new PointsInformation();
                    using (MemoryStream ms = new MemoryStream(link.Ask(MessageType.PointsDataRequest, new byte[] { 1 }, MessageType.PointsData)))
                    {
                        points.DeSerialize(serializer, ms);
                    }
                    Assert.False(points.IsActivated);
                    Assert.False(LicenseKey.IsValid());
                }
                finally
                {
                    LicenseKey.ServiceUrl = url;
                }
            }
        }
    }
}
