using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using LogisticsBaseCSharp;
using LogisticsPlatformConfig;
using LogisticsPlatformTools;
using PlatformPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatformPlugin.Tests
{
    /// <summary>
    /// One line around the plug-in, as the host joins it: its own Cfg/AppSetting.xml (the shipped
    /// one with free ports on 127.0.0.1), the sorting server as a TcpListener, the PLC as a
    /// TcpClient, and what the plug-in prints.
    /// </summary>
    internal sealed class Line : IDisposable
    {
        private static readonly StringWriter Printed = new StringWriter();
        private static readonly TextWriter SyncedPrinted = TextWriter.Synchronized(Printed);
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly int printedFrom;
        private bool started;

        public readonly TcpListener Sorting = new TcpListener(IPAddress.Loopback, 0);
        public readonly int PlcPort = FreePort();
        public readonly PluginEVDATRA Plugin = new PluginEVDATRA();
        public NetworkStream SortingLink;

        static Line()
        {
            Console.SetOut(SyncedPrinted);
        }

        /// <param name="settings">pairs of attribute name and value to write into the settings</param>
        public Line(params string[] settings)
        {
            lock (SyncedPrinted)
            {
                printedFrom = Printed.GetStringBuilder().Length;
            }
            Sorting.Start();
            var dir = Path.Combine(Path.GetTempPath(), "evdatra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Cfg"));
            var doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cfg/AppSetting.xml"));
            var node = (XmlElement)doc.SelectSingleNode("//CustomConfig/EVDATRAConfig");
            node.SetAttribute("ServerPort", ((IPEndPoint)Sorting.LocalEndpoint).Port.ToString());
            node.SetAttribute("clientPLCPort", PlcPort.ToString());
            for (var i = 0; i + 1 < settings.Length; i += 2)
            {
                node.SetAttribute(settings[i], settings[i + 1]);
            }
            doc.Save(Path.Combine(dir, "Cfg/AppSetting.xml"));
            Environment.CurrentDirectory = dir;
            Assert.Equal(0, Plugin.Init());
        }

        public PlatformComponent Component
        {
            get { return Plugin.Components[0]; }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the component and takes the sorting-server connection it makes.
        /// </summary>
        public int Start(TcpListener sorting = null)
        {
            started = true;
            var ret = Component.Start();
            SortingLink = Accept(sorting ?? Sorting).GetStream();
            return ret;
        }

        public static TcpClient Accept(TcpListener listener)
        {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "no connection to the sorting server");
            return accept.Result;
        }

        public NetworkStream ConnectPlc()
        {
            var plc = new TcpClient();
            plc.Connect(IPAddress.Loopback, PlcPort);
            return plc.GetStream();
        }

        public static byte[] Read(NetworkStream stream, int count)
        {
            stream.ReadTimeout = 5000;
            var data = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(data, read, count - read);
                Assert.True(n > 0, "connection closed");
                read += n;
            }
            return data;
        }

        /// <summary>
        /// Reads one frame from the sorting-server side: length, type, id, UTF-8 body.
        /// </summary>
        public static Tuple<int, int, string> ReadFrame(NetworkStream stream)
        {
            var length = BigEndian(Read(stream, 4), 0);
            var rest = Read(stream, length);
            return Tuple.Create(BigEndian(rest, 0), BigEndian(rest, 4), Encoding.UTF8.GetString(rest, 8, length - 8));
        }

        /// <summary>
        /// The JSON of the next parcel frame (type 1980), past any heartbeats.
        /// </summary>
        public string NextParcel()
        {
            for (var i = 0; i < 10; i++)
            {
                var frame = ReadFrame(SortingLink);
                if (frame.Item1 == 1980)
                {
                    return frame.Item3;
                }
            }
            throw new Xunit.Sdk.XunitException("no parcel frame");
        }

        /// <summary>
        /// A sorting-server frame: length (body plus 8), type, id, all big-endian, then the body.
        /// </summary>
        public static byte[] Frame(int type, int id, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            return new[] { bytes.Length + 8, type, id }.SelectMany(v => BitConverter.GetBytes(v).Reverse()).Concat(bytes).ToArray();
        }

        private static int BigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// A trolley frame, type 0x50: trolley number big-endian in bytes 4 and 5, weight mode in 20.
        /// </summary>
        public static byte[] Trolley(ushort number, byte weightMode = 1)
        {
            var frame = new byte[23];
            frame[0] = 0x7e;
            frame[1] = 0x0a;
            frame[2] = 23;
            frame[3] = 0x50;
            frame[4] = (byte)(number >> 8);
            frame[5] = (byte)number;
            frame[7] = 0x01;
            frame[8] = 0x03;
            frame[20] = weightMode;
            frame[21] = 0x0d;
            frame[22] = 0x0a;
            return frame;
        }

        /// <summary>
        /// Hands the component a parcel result as the host does: OutputResult 1, stamped now.
        /// </summary>
        public void Parcel(double weight, params SingleCodeInfo[] codes)
        {
            Component.OnPacketResultReached(Plugin, new BaseCodeData
            {
                OutputResult = 1,
                CodesInfo = codes.ToList(),
                CodeList = codes.Select(c => c.Code).ToList(),
                CodeTimeStamp = DateTimeHelper.ToUnixTimeStamp(DateTime.Now),
                CameraID = "1",
                Weight = weight,
                VolumeInfo = new VolumeData { Length = 300.6, Width = 200, Height = 100 },
            });
        }

        /// <summary>
        /// Tells the component that a code camera went online or offline, as the host does.
        /// </summary>
        public void Camera(string key, bool online)
        {
            EventCenter.Instance.Notify(EventCenter.EventID.Message_Camera_OnlineStatus,
                new EventData(null, new CameraStatusArgs { CameraKey = key, IsOnline = online }));
        }

        public static SingleCodeInfo Code(string code, SingleCodeInfo.CodeType type = SingleCodeInfo.CodeType.BarCode)
        {
            return new SingleCodeInfo { Code = code, CodeTypeP = type };
        }

        /// <summary>
        /// Waits up to 5 s for text in what was printed since this line was made.
        /// </summary>
        public void WaitPrinted(string text)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (SyncedPrinted)
                {
                    if (Printed.ToString().IndexOf(text, printedFrom, StringComparison.Ordinal) >= 0)
                    {
                        return;
                    }
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("not printed: " + text);
        }

        public void Dispose()
        {
            if (started)
            {
                Component.Stop();
            }
            SortingLink?.Dispose();
            Sorting.Stop();
            Environment.CurrentDirectory = oldDirectory;
        }
    }
}
