// Stand-in for the host platform's start: it loads the plug-in, initialises and starts its components,
// prints what the plug-in hands the host, and turns lines from standard input into the host's events:
//   parcel CODES WEIGHT LENGTH WIDTH HEIGHT   (CODES comma-separated, noread for none, qr: before a QR code)
//   camera NAME online|offline
//   config
//   quit
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LogisticsBaseCSharp;
using LogisticsPlatformConfig;
using LogisticsPlatformTools;

namespace LogisticsPlatformHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var path = Path.GetFullPath(args.Length > 0 ? args[0] : "PluginEVDATRA.dll");
            var type = Assembly.LoadFrom(path).GetTypes().First(t => typeof(Platform).IsAssignableFrom(t) && !t.IsAbstract);
            var platform = (Platform)Activator.CreateInstance(type);
            Console.WriteLine("[host] loaded {0} ({1})", platform.Name, type.FullName);
            EventCenter.Instance.Attatch(EventCenter.EventID.Msg_DataBase_Update, PrintDatabaseUpdate);
            EventCenter.Instance.Attatch(EventCenter.EventID.Msg_ActiveState_EventId, PrintActiveState);
            var ret = platform.Init();
            Console.WriteLine("[host] init {0}, {1} component(s)", ret, platform.Components.Count);
            if (ret != 0)
            {
                return ret;
            }
            foreach (var component in platform.Components)
            {
                Console.WriteLine("[host] start {0}: {1}", component.GetType().Name, component.Start());
            }
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length == 6 && words[0] == "parcel")
                    {
                        Parcel(platform, words);
                    }
                    else if (words.Length == 3 && words[0] == "camera" && (words[2] == "online" || words[2] == "offline"))
                    {
                        Camera(words[1], words[2] == "online");
                    }
                    else if (words.Length == 1 && words[0] == "config")
                    {
                        using (var form = platform.GetConfigWidget(new SolutionConfig()))
                        {
                            form.ShowDialog();
                        }
                    }
                    else if (words.Length > 0)
                    {
                        Console.WriteLine("[host] input: parcel CODES WEIGHT LENGTH WIDTH HEIGHT | camera NAME online|offline | config | quit");
                    }
                }
                catch (FormatException ex)
                {
                    Console.WriteLine("[host] {0}", ex.Message);
                }
            }
            foreach (var component in platform.Components)
            {
                component.Stop();
                component.Uninit();
            }
            return 0;
        }

        private static void Parcel(Platform platform, string[] words)
        {
            var sizes = words.Skip(2).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            var codes = words[1].Split(',').Select(c => c.StartsWith("qr:")
                ? new SingleCodeInfo { Code = c.Substring(3), CodeTypeP = SingleCodeInfo.CodeType.QRCode }
                : new SingleCodeInfo { Code = c, CodeTypeP = SingleCodeInfo.CodeType.BarCode }).ToList();
            var data = new BaseCodeData
            {
                OutputResult = 1,
                CodesInfo = codes,
                CodeList = codes.Select(c => c.Code).ToList(),
                CodeTimeStamp = DateTimeHelper.ToUnixTimeStamp(DateTime.Now),
                CameraID = RuntimeConfig.Instance.CodeCameras[0].Key,
                Weight = sizes[0],
                VolumeInfo = new VolumeData { Length = sizes[1], Width = sizes[2], Height = sizes[3], Volume = sizes[1] * sizes[2] * sizes[3] },
            };
            foreach (var component in platform.Components)
            {
                component.OnPacketResultReached(platform, data);
            }
        }

        private static void Camera(string name, bool online)
        {
            var camera = RuntimeConfig.Instance.CodeCameras.FirstOrDefault(c => c.Name == name);
            if (camera == null)
            {
                Console.WriteLine("[host] cameras: {0}", string.Join(", ", RuntimeConfig.Instance.CodeCameras.Select(c => c.Name)));
                return;
            }
            camera.IsOnline = online;
            EventCenter.Instance.Notify(EventCenter.EventID.Message_Camera_OnlineStatus,
                new EventData(null, new CameraStatusArgs { CameraKey = camera.Key, IsOnline = online }));
        }

        private static void PrintDatabaseUpdate(EventData data)
        {
            var info = (DatabaseUpdateInfo)data.Message;
            Console.WriteLine("[host] database update {0} where code {1}, timestamp {2}",
                string.Join(", ", info.Values.Select(v => v.Field + " = " + v.Value)), info.Condition.Code, info.Condition.Timestamp);
        }

        private static void PrintActiveState(EventData data)
        {
            var code = (CodeData)data.Message;
            Console.WriteLine("[host] active state, code {0}, timestamp {1}", code.CodeList, code.CodeTimeStamp);
        }
    }
}
