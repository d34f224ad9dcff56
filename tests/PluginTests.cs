using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PlatformPlugin.Tests
{
    public class PluginTests
    {
        private const string PLCNotification = "ETypePLC {9B12B786-4174-46A4-842E-9470C7E11B10} 总包PLC ";
        private static readonly byte[] PlcHeartbeat = { 0x7e, 0x0a, 0x0a, 0x70, 0x12, 0x34, 0x00, 0x00, 0x0d, 0x0a };

        [Fact]
        public void Job1_InitAddsTheComponent()
        {
            var plugin = new PluginEVDATRA();
            Assert.Empty(plugin.Components);
            Assert.Equal(0, plugin.Init());
            Assert.IsType(typeof(PluginEVDATRA).Assembly.GetType("PlatformPlugin.EVDATRAComponent"), Assert.Single(plugin.Components));
        }

        [Fact]
        public void Job2_StartSendsTheHeartbeatFromTheSettingsAndListensForThePlc()
        {
            using (var line = new Line("LineCode", "L-7", "DeviceCode", "42", "DeviceType", "SSP"))
            {
                Assert.Equal(0, line.Start());
                var heart = Line.ReadFrame(line.SortingLink);
                Assert.Equal(1930, heart.Item1);
                var body = JObject.Parse(heart.Item3);
                Assert.Equal("L-7", (string)body["lineCode"]);
                Assert.Equal("42", (string)body["deviceCode"]);
                Assert.Equal("SSP", (string)body["deviceType"]);
                using (line.ConnectPlc())
                {
                }
            }
        }

        [Fact]
        public void Job2_WithThePlcPortTakenStartReturnsMinusOneAndTheHostGoesOn()
        {
            using (var line = new Line())
            {
                var taken = new TcpListener(IPAddress.Loopback, line.PlcPort);
                taken.Start();
                try
                {
                    Assert.Equal(-1, line.Start());
                    line.WaitPrinted("register " + PLCNotification + "EDisconnect");
                    // Past the next pass of a PLC state thread, which must not have been left running.
                    Thread.Sleep(2500);
                }
                finally
                {
                    taken.Stop();
                }
            }
        }

        [Fact]
        public void Job6_OfflineCamerasSetTheirBitsInTheHeartbeatReply()
        {
            using (var line = new Line())
            {
                line.Start();
                using (var plc = line.ConnectPlc())
                {
                    line.Camera("4", false);
                    line.Camera("6", false);
                    plc.Write(PlcHeartbeat, 0, PlcHeartbeat.Length);
                    Assert.Equal(0x50, Line.Read(plc, 10)[6]);
                    line.Camera("4", true);
                    plc.Write(PlcHeartbeat, 0, PlcHeartbeat.Length);
                    Assert.Equal(0x40, Line.Read(plc, 10)[6]);
                }
            }
        }

        [Fact]
        public void Job7_AParcelIsBoundOnceToTheTrolleyThatArrivedInsideTheBindWindow()
        {
            using (var line = new Line())
            {
                line.Start();
                using (var plc = line.ConnectPlc())
                {
                    plc.Write(Line.Trolley(300), 0, 23);
                    Line.Read(plc, 23);
                    line.Parcel(1, Line.Code("A1"));
                    line.Parcel(1, Line.Code("A2"));
                    Assert.Equal("300", (string)JObject.Parse(line.NextParcel())["carNum"]);
                    Assert.Equal("0", (string)JObject.Parse(line.NextParcel())["carNum"]);
                    plc.Write(Line.Trolley(301), 0, 23);
                    Line.Read(plc, 23);
                    Thread.Sleep(300);
                    line.Parcel(1, Line.Code("A3"));
                    Assert.Equal("0", (string)JObject.Parse(line.NextParcel())["carNum"]);
                }
            }
        }

        [Fact]
        public void Job8_ServerRepliesAreCutByTheirLengthAndLogged()
        {
            using (var line = new Line())
            {
                line.Start();
                var second = Line.Frame(1981, 6, "{\"code\":1}");
                var bytes = Line.Frame(1981, 5, "{\"code\":0}").Concat(second.Take(6)).ToArray();
                line.SortingLink.Write(bytes, 0, bytes.Length);
                Thread.Sleep(100);
                line.SortingLink.Write(second, 6, second.Length - 6);
                line.WaitPrinted("service: 1981, messageId: 5, messageString: {\"code\":0}.");
                line.WaitPrinted("service: 1981, messageId: 6, messageString: {\"code\":1}.");
            }
        }
    }
}
