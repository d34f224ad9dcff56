/*
 * Drives the EVDATRA plugin end to end through the Line test host: starting it, feeding the PLC
 * link raw frames, pushing parcels, reading the JSON sent to the sorting server, and waiting for
 * printed log lines. Each test builds its own Line inside a using block, so listeners and links
 * close even when an assertion fails. Most tests call Start before ConnectPlc or Parcel, because
 * the PLC port and the sorting link only exist once the component is running.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LogisticsBaseCSharp;
using LogisticsPlatformConfig;
using LogisticsPlatformTools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PlatformPlugin.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Prefix of the PLC's register and notification log lines; the tests append the state
        /// name, such as EDisconnect or ENormal.
        /// </summary>
        private const string PLCNotification = "ETypePLC {9B12B786-4174-46A4-842E-9470C7E11B10} 总包PLC ";
        /// <summary>
        /// The PLC heartbeat frame, ten bytes in all. The replies the tests expect keep bytes 4 and
        /// 5 as sent, change byte 3 to 0x80, and use byte 6 for camera flags.
        /// </summary>
        private static readonly byte[] PlcHeartbeat = { 0x7e, 0x0a, 0x0a, 0x70, 0x12, 0x34, 0x00, 0x00, 0x0d, 0x0a };

        [Fact]
        public void InitAddsTheComponent()
        {
            var plugin = new PluginEVDATRA();
            Assert.Empty(plugin.Components);
            Assert.Equal(0, plugin.Init());
            // The component type is looked up by name in the plugin's assembly, so renaming that
            // class breaks this test.
            Assert.IsType(typeof(PluginEVDATRA).Assembly.GetType("PlatformPlugin.EVDATRAComponent"), Assert.Single(plugin.Components));
        }

        [Fact]
        public void StartSendsTheHeartbeatFromTheSettingsAndListensForThePlc()
        {
            // The constructor takes setting names and values in pairs. The heartbeat body below
            // must carry these same values.
            using (var line = new Line("LineCode", "L-7", "DeviceCode", "42", "DeviceType", "SSP"))
            {
                Assert.Equal(0, line.Start());
                // Item1 is the frame's service number and Item3 its JSON body.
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
        public void WithThePlcPortTakenStartReturnsMinusOneAndTheHostGoesOn()
        {
            using (var line = new Line())
            {
                // Holding the PLC port first makes the plugin's own listen fail, so Start returns
                // -1.
                var taken = new TcpListener(IPAddress.Loopback, line.PlcPort);
                taken.Start();
                try
                {
                    Assert.Equal(-1, line.Start());
                    // Even after the failed start, the PLC is still registered, in the
                    // disconnected state.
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
        public void ThePlcNotificationFollowsThePlcLink()
        {
            using (var line = new Line())
            {
                line.Start();
                line.WaitPrinted("notification " + PLCNotification + "EDisconnect");
                using (line.ConnectPlc())
                {
                    line.WaitPrinted("notification " + PLCNotification + "ENormal");
                }
            }
        }

        [Fact]
        public void ATrolleyFrameAfterJunkAndSplitOverTwoReadsIsAnsweredAsType60()
        {
            using (var line = new Line())
            {
                line.Start();
                using (var plc = line.ConnectPlc())
                {
                    var trolley = Line.Trolley(0x1234);
                    // The first write has three junk bytes, including a stray 0x7e, followed by
                    // the first 10 of the trolley frame's 23 bytes. The remaining 13 bytes come
                    // after a pause, so the reader has to skip the junk and join the two reads.
                    var first = new byte[] { 0x01, 0x7e, 0x0d }.Concat(trolley.Take(10)).ToArray();
                    plc.Write(first, 0, first.Length);
                    Thread.Sleep(100);
                    plc.Write(trolley, 10, 13);
                    // The expected answer is the trolley frame itself with byte 3 set to 0x60.
                    trolley[3] = 0x60;
                    Assert.Equal(trolley, Line.Read(plc, 23));
                }
            }
        }

        [Fact]
        public void AnUnknownFrameIsLoggedAndTheNextOneStillRead()
        {
            using (var line = new Line())
            {
                line.Start();
                using (var plc = line.ConnectPlc())
                {
                    // A five-byte frame of unknown type comes just ahead of a heartbeat in the
                    // same write. The 0x80 reply shows that reading went on past the unknown
                    // frame.
                    var bytes = new byte[] { 0x7e, 0x0a, 0x05, 0x99, 0x00 }.Concat(PlcHeartbeat).ToArray();
                    plc.Write(bytes, 0, bytes.Length);
                    Assert.Equal(0x80, Line.Read(plc, 10)[3]);
                    line.WaitPrinted("收到未知的信息: 7E-0A-05-99-00.");
                }
            }
        }

        [Fact]
        public void TheHeartbeatReplyEchoesTheSequenceWithABitPerOfflineCamera()
        {
            using (var line = new Line())
            {
                line.Start();
                using (var plc = line.ConnectPlc())
                {
                    line.Camera("4", false);
                    line.Camera("6", false);
                    plc.Write(PlcHeartbeat, 0, PlcHeartbeat.Length);
                    // Cameras 4 and 6 offline give byte 6 = 0x10 | 0x40 = 0x50. Once camera 4 is
                    // back, only 0x40 is left.
                    Assert.Equal(new byte[] { 0x7e, 0x0a, 0x0a, 0x80, 0x12, 0x34, 0x50, 0x00, 0x0d, 0x0a }, Line.Read(plc, 10));
                    line.Camera("4", true);
                    plc.Write(PlcHeartbeat, 0, PlcHeartbeat.Length);
                    Assert.Equal(0x40, Line.Read(plc, 10)[6]);
                }
            }
        }

        [Fact]
        public void AParcelIsUploadedThenItsHistoryRowMarkedUploaded()
        {
            DatabaseUpdateInfo update = null;
            Action<EventData> onUpdate = data => update = (DatabaseUpdateInfo)data.Message;
            // The handler is detached in finally, so a failed run does not leave it on the shared
            // EventCenter instance.
            EventCenter.Instance.Attatch(EventCenter.EventID.Msg_DataBase_Update, onUpdate);
            try
            {
                using (var line = new Line("LineName", "N-3", "DeviceId", "77", "Floor", "2"))
                {
                    line.Start();
                    line.Parcel(1.25, Line.Code("JD0001"));
                    var parcel = JObject.Parse(line.NextParcel());
                    // One barcode gives billType 100. The line name, device id and floor come from
                    // the settings given to the constructor.
                    Assert.Equal("100 JD0001 1.25 300 200 100 N-3 77 2", string.Join(" ",
                        new[] { "billType", "billCode", "weight", "length", "width", "height", "lineName", "deviceId", "floor" }
                            .Select(k => (string)parcel[k])));
                    // The history update arrives after the upload, so the test polls for up to 50
                    // × 100 ms = 5 s.
                    for (var i = 0; i < 50 && update == null; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal("JD0001", update.Condition.Code);
                    Assert.Equal(1, update.Values.Single(v => v.Field == "uploaded").Value);
                }
            }
            finally
            {
                EventCenter.Instance.Dettach(EventCenter.EventID.Msg_DataBase_Update, onUpdate);
            }
        }

        [Fact]
        public void TheParcelFrameRules()
        {
            using (var line = new Line())
            {
                line.Start();
                line.Parcel(1, Line.Code("noread"));
                // A parcel whose only code is noread is sent as billType 101.
                Assert.Equal("101", (string)JObject.Parse(line.NextParcel())["billType"]);
                line.Parcel(1, Line.Code("Q1", SingleCodeInfo.CodeType.QRCode), Line.Code("B1"), Line.Code("B1"));
                var parcel = JObject.Parse(line.NextParcel());
                // The duplicate B1 appears once, and the codes are joined with commas, giving
                // billType 105.
                Assert.Equal("B1,Q1", (string)parcel["billCode"]);
                Assert.Equal("105", (string)parcel["billType"]);
                using (var plc = line.ConnectPlc())
                {
                    // Once this trolley frame has been answered, the next parcel's weight is
                    // reported as -1 even though 1 is passed in.
                    plc.Write(Line.Trolley(1, 0), 0, 23);
                    Line.Read(plc, 23);
                }
                line.Parcel(1, Line.Code("B2"));
                Assert.Equal(-1, (double)JObject.Parse(line.NextParcel())["weight"]);
            }
        }

        [Fact]
        public void AParcelIsBoundOnceToTheTrolleyThatArrivedInsideTheBindWindow()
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
                    // The trolley is bound only once: the first parcel gets car 300 and the second
                    // gets 0.
                    Assert.Equal("300", (string)JObject.Parse(line.NextParcel())["carNum"]);
                    Assert.Equal("0", (string)JObject.Parse(line.NextParcel())["carNum"]);
                    plc.Write(Line.Trolley(301), 0, 23);
                    Line.Read(plc, 23);
                    // After a 300 ms wait, trolley 301 is outside the bind window, so parcel A3
                    // stays unbound.
                    Thread.Sleep(300);
                    line.Parcel(1, Line.Code("A3"));
                    Assert.Equal("0", (string)JObject.Parse(line.NextParcel())["carNum"]);
                }
            }
        }

        [Fact]
        public void AfterStopThePlcPortAndTheSortingServerLinkAreClosed()
        {
            using (var line = new Line())
            {
                line.Start();
                line.Component.Stop();
                // Once Stop has run, the PLC port no longer accepts connections.
                Assert.Throws<SocketException>(() => line.ConnectPlc());
                // Past the first heartbeat, if it was sent, the link ends and no reconnect follows.
                var buffer = new byte[4096];
                line.SortingLink.ReadTimeout = 5000;
                var read = line.SortingLink.Read(buffer, 0, buffer.Length);
                // If the first read got a heartbeat, the second must return 0, meaning end of
                // stream. Otherwise the first read must already be 0. A read that hits the 5 s
                // timeout throws instead.
                Assert.Equal(0, read > 0 ? line.SortingLink.Read(buffer, 0, buffer.Length) : read);
                Thread.Sleep(1500);
                // No new connection is waiting on the sorting listener, so the client did not
                // reconnect.
                Assert.False(line.Sorting.Pending());
            }
        }

        [Fact]
        public void TheSettingsWindowSavesAFieldThatTheNextStartUses()
        {
            using (var line = new Line())
            {
                var moved = new TcpListener(IPAddress.Loopback, 0);
                moved.Start();
                try
                {
                    using (var form = line.Plugin.GetConfigWidget(new SolutionConfig()))
                    {
                        form.Show();
                        var serverPort = form.Controls.Find("ServerPort", true)[0];
                        // The field is prefilled with the port of the sorting listener that the
                        // current settings point to.
                        Assert.Equal(((IPEndPoint)line.Sorting.LocalEndpoint).Port.ToString(), serverPort.Text);
                        serverPort.Text = ((IPEndPoint)moved.LocalEndpoint).Port.ToString();
                        ((Button)form.Controls.Find("Save", true)[0]).PerformClick();
                    }
                    // Start succeeds against the moved listener only if Save wrote the new port
                    // where Start reads it.
                    Assert.Equal(0, line.Start(moved));
                }
                finally
                {
                    moved.Stop();
                }
            }
        }

        [Fact]
        public void ServerRepliesAreCutByTheirLengthAndLogged()
        {
            using (var line = new Line())
            {
                line.Start();
                var second = Line.Frame(1981, 6, "{\"code\":1}");
                // The first reply (id 5) and the first six bytes of the second (id 6) go out in
                // one write. The rest of the second follows later, so replies must be cut by their
                // length rather than by read boundaries.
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
