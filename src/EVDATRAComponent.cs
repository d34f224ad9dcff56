/*
 * Bridges a PLC that reports trolley numbers and an upstream TCP server that receives scanned
 * packages. The PLC connects to a local socket server and sends 0x7e-framed trolley and heartbeat
 * frames. A worker thread unframes them, stores timestamped trolley numbers and answers each
 * frame. Scan results arrive through OnPacketResultReached and are queued. HandleQueue pairs each
 * result with a trolley number whose timestamp falls in a window around the scan's, sends it as
 * JSON in a length-prefixed big-endian frame and posts a database update event. Init must run
 * before Start; the two byte buffers, the trolley list and the scan queue are each locked on
 * themselves when shared between threads.
 */
using PlatformPlugin.Utility;
using System.Diagnostics;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LogisticsBaseCSharp;
using LogisticsPlatformConfig;
using LogisticsPlatformTools;

namespace PlatformPlugin
{
    /// <summary>
    /// Holds one PLC server connection, one upstream client connection and up to four background
    /// threads (PLC frames, PLC link state, upstream frames, upload queue), all ended by clearing
    /// isRunning in Stop.
    /// </summary>
    internal class EVDATRAComponent : ComponentBase
    {
        /// <summary>
        /// Length of a trolley-number frame from the PLC, header and 0x0d 0x0a tail included; byte
        /// 2 of such a frame must also carry this value.
        /// </summary>
        private const int carCodelength = 23;
        /// <summary>
        /// Length of a PLC heartbeat frame; the same value 0x0a is also the second header byte of
        /// every PLC frame and the last byte of both frame kinds, so it appears in those checks
        /// too.
        /// </summary>
        private const int heartlength = 10;
        private const string PLCNotifyID = "{9B12B786-4174-46A4-842E-9470C7E11B10}";
        /// <summary>
        /// Caps both the stored trolley numbers (oldest removed past 64) and the scan queue (new
        /// results not enqueued once 64 are waiting).
        /// </summary>
        private int MaxQueueCount = 64;
        //邻近包裹匹配时间间隔
        private int[] bindInterval = new int[2]{-100,100};

        //PLC Tcp服务器
        private string clientPLCIP = "10.10.10.120";
        private int clientPLCPort = 2000;
        //TCP服务器参数
        private string serverIP = "10.10.10.5";
        private int serverPort = 19988;

        //设备参数
        private string deviceType = "DWS";
        private string lineCode = "ZALROFEN-JZ-DX-01";
        private string lineName = "DORRILIA";
        private string deviceId = "1000";
        private string deviceCode = "1";
        private string deviceName = "1";
        private int floor = 1; //楼层
        private byte weightMode =1;
        private string equipmentType = "DWS";  
        private string addImageSuffix = ".jpg";
        private ImageStorageConfig m_storageConfig = new ImageStorageConfig();
        /// <summary>
        /// Matches "{Tim" or "{Time" plus at least one more character up to the first '}', so
        /// "{Time}" and "{TimeyyyyMMdd}" both match; GetFileName replaces the match with a
        /// formatted timestamp.
        /// </summary>
        private const string regexStr = @"{Time?.+?}";
        /// <summary>
        /// Positions (0 to 6, from OnCameraOffline) of cameras currently offline; CAMERA_STATE_CODE
        /// is rebuilt from this list on each camera status event.
        /// </summary>
        private List<int> lostCam = new List<int>();

        /// <summary>
        /// Bitmask of offline camera positions, sent as byte 6 of each heartbeat reply to the PLC.
        /// </summary>
        private byte CAMERA_STATE_CODE;

        //上传条码队列
        private Queue<CodeDataEVDATRA> CodeDataList;

        /// <summary>
        /// Consecutive 2 s polls with the PLC disconnected; PLCStateRefresh uses it to push one
        /// notification per state change.
        /// </summary>
        private int m_ClientOfflineCnt;
        //小车号队列
        private List<PackageIDMatch> packageIdList;
        /// <summary>
        /// Loop condition for every worker thread; set in Start and cleared in Stop.
        /// </summary>
        private bool isRunning;

        private Thread PLCStateThread;

        private string equipmentCode;

        private SocketServer server;
        private SocketClient client;
        private Thread handleQueueThread;
        //TCP缓存区
        List<byte> dataCache = new List<byte>();
        private Thread ReceiveTcpdataThread;

        /// <summary>
        /// Bytes from the upstream server not yet unframed; appended by ReceiveTcpBytes and
        /// consumed by DecodePacket(out, out), both under a lock on this list.
        /// </summary>
        List<byte> clientDataCache = new List<byte>();
        /// <summary>
        /// Read by GetnoreadImagenames, which indexes its first six entries.
        /// </summary>
        List<LogisticsPlatformConfig.RuntimeConfig.Camera> cameralist;

        XmlDocHelper doc;
        /// <summary>
        /// Incremented once per package in BuildData and sent as the message code of that package's
        /// frame, so successive uploads carry 1, 2, 3 and so on.
        /// </summary>
        private int codenum = 0;
        public EVDATRAComponent()
        {
        }

        public override int Init()
        {
            // Created in Init because the HandleQueue thread started in Start locks on it, so Init
            // must run first.
            CodeDataList = new Queue<CodeDataEVDATRA>();
            doc = new XmlDocHelper();
            return base.Init();
        }

        public override void Uninit()
        {
            base.Uninit();
        }

        public override int Start()
        {
            // The image suffix follows the configured storage format; any other format falls back
            // to .jpg.
            var format = LogisticsPlatformConfig.RuntimeConfig.Instance.ImageStorage.Format;
            switch (format)
            {
                case LogisticsPlatformConfig.ImageStorageConfig.FileFormat.Bmp:
                    addImageSuffix = ".bmp";
                    break;
                case LogisticsPlatformConfig.ImageStorageConfig.FileFormat.Jpg:
                    addImageSuffix = ".jpg";
                    break;
                case LogisticsPlatformConfig.ImageStorageConfig.FileFormat.Png:
                    addImageSuffix = ".png";
                    break;
                default:
                    addImageSuffix = ".jpg";
                    break;
            }
            // Set before the threads start so their loops run. The three threads start before the
            // settings below are read, but the buffers they poll stay empty until the sockets are
            // created further down.
            isRunning = true;
            handleQueueThread = new Thread(HandleQueue);
            handleQueueThread.IsBackground = true;
            handleQueueThread.Start();
            ReceiveTcpdataThread = new Thread(processReceivePLCData);
            ReceiveTcpdataThread.IsBackground = true;
            ReceiveTcpdataThread.Start();
            new Thread(processReceive) { IsBackground = true }.Start();
            packageIdList = new List<PackageIDMatch>();

            // Window, relative to a scan's timestamp, within which BindPackageID accepts a trolley
            // number; read from the PLC binding settings.
            bindInterval[0] = RuntimeConfig.Instance.PLCCfg.PackageIDPLCCfg.BindingCfg.BindIntervalMin;
            bindInterval[1] = RuntimeConfig.Instance.PLCCfg.PackageIDPLCCfg.BindingCfg.BindIntervalMax;
            doc.Load("./Cfg/AppSetting.xml");
            //PLC服务器参数
            clientPLCIP = doc.GetNodeAttr<string>("//CustomConfig/EVDATRAConfig", "ClientPLCIP", "10.10.10.100");
            // Each setting is an attribute of the EVDATRAConfig node; the typed calls pass a
            // default for a missing attribute, the untyped ones below take whatever GetNodeAttr
            // returns.
            clientPLCPort = doc.GetNodeAttr<int>("//CustomConfig/EVDATRAConfig", "clientPLCPort", 2000);

            //TCP服务器参数
            serverIP = doc.GetNodeAttr<string>("//CustomConfig/EVDATRAConfig", "ServerIP", "10.10.10.100");
            serverPort = doc.GetNodeAttr<int>("//CustomConfig/EVDATRAConfig", "ServerPort", 2000);
            lineCode = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "LineCode");
            deviceCode = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "DeviceCode");
            deviceType = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "DeviceType");
            lineName = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "LineName");
            deviceId = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "DeviceId");
            deviceName = doc.GetNodeAttr("//CustomConfig/EVDATRAConfig", "DeviceName");
            floor = doc.GetNodeAttr<int>("//CustomConfig/EVDATRAConfig", "Floor", 1);
            // Upstream client: its heartbeat content is the JSON frame of type 1930 with
            // HeartInterval set to 5000, and incoming bytes go to ReceiveTcpBytes.
            client = new SocketClient(serverIP, serverPort, true);
            client.RawReceiveHandler += ReceiveTcpBytes;
            client.HeartContent = getHeartbeat();
            client.HeartInterval = 5000;
            // A failed connect is only logged; Start goes on to open the PLC server either way.
            if (client.Connect() == 0)
            {
                LogHelper.Log.Info("[EVDATRAComponent][Open] 初始化新北洋_京东客户端成功");
            }
            else
            {
                LogHelper.Log.Error("[EVDATRAComponent][Open] 初始化新北洋_京东客户端失败");
            }
            // Camera online/offline events update the camera bitmask reported in PLC heartbeat
            // replies.
            LogisticsPlatformTools.EventCenter.Instance.Attatch(EventCenter.EventID.Message_Camera_OnlineStatus, OnCameraOffline);
            // Local server the PLC connects to; its raw bytes are buffered by OnMessageReceive.
            server = new SocketServer(clientPLCIP, clientPLCPort);
            server.RawMsgReceiveHandler += OnMessageReceive;
            server.Start();

            // On failure server is nulled, so SendData then returns false, and Start returns -1;
            // the worker threads already started keep running until Stop clears isRunning.
            if (server.Start() != 0)
            {
                LogHelper.Log.Error("[PluginEVDATRA][EVDATRAComponent][Start] 启动新北洋_京东PLC Server, 连接PLC客户端失败.");
                //连接PLC失败, 推送PLC离线信息
                NotificationManager.Register("总包PLC", PLCNotifyID, DeviceStatus.EStatus.EDisconnect, GroupType.ETypePLC);
                server = null;
                return -1;
            }
            else
            {
                LogHelper.Log.Info("[PluginEVDATRA][EVDATRAComponent][Start] 启动新北洋_京东PLC Server, 连接PLC客户端成功.");
                // The link-state poller is started only when the server starts.
                PLCStateThread = new Thread(PLCStateRefresh) { IsBackground = true };
                PLCStateThread.Start();
                //连接PLC成功, 推送PLC在线信息
                NotificationManager.Register("总包PLC", PLCNotifyID, DeviceStatus.EStatus.ENormal, GroupType.ETypePLC);
                return 0;
            }
        }

        /// <summary>
        /// Polls the PLC link every 2 s and pushes a notification only on a change. With three
        /// offline polls then one online poll, the counter goes 1, 2, 3 and one disconnect is
        /// pushed at 1; the online poll then pushes one normal status and resets the counter to 0.
        /// </summary>
        private void PLCStateRefresh()
        {
            LogHelper.Log.Info("[PluginEVDATRA][EVDATRAComponent][PLCStateRefresh] 新北洋京东项目, 启动PLC连接线程.");
            while (isRunning)
            {
                if (server.IsConnect)
                {
                    if (m_ClientOfflineCnt >= 1)
                    {
                        NotificationManager.PushNotification(PLCNotifyID,
                            new StringNotificationContent("总包PLC", DeviceStatus.EStatus.ENormal), GroupType.ETypePLC);
                    }
                    m_ClientOfflineCnt = 0;
                }
                else
                {
                    m_ClientOfflineCnt++;
                    if (m_ClientOfflineCnt == 1)
                    {
                        NotificationManager.PushNotification(PLCNotifyID,
                            new StringNotificationContent("总包PLC", DeviceStatus.EStatus.EDisconnect), GroupType.ETypePLC);
                    }
                }
                Thread.Sleep(2000);
            }
        }
            
        /// <summary>
        /// Runs on the server's receive path and only appends; processReceivePLCData does the
        /// unframing under the same lock.
        /// </summary>
        public void OnMessageReceive(byte[] packet)
        {
            lock (dataCache)
            {
                dataCache.AddRange(packet);
                LogHelper.Log.DebugFormat(
                    "[PluginEVDATRA][EVDATRAComponent][OnMessageReceive] 接收到TCP数据Bytes: {0}.",
                    BitConverter.ToString(packet));
            }
        }

        /// <summary>
        /// Consumes dataCache one complete 0x7e frame at a time, records trolley numbers in
        /// packageIdList and answers both trolley and heartbeat frames; any other frame is logged
        /// and dropped.
        /// </summary>
        private void processReceivePLCData()
        {
            while (isRunning)
            {
                byte[] data = null;
                // DecodePacket touches dataCache without a lock of its own, so it is called only
                // while this lock is held.
                lock (dataCache)
                {
                    if (dataCache.Count > 0)
                    {
                        data = DecodePacket();
                    }
                }
                if (data == null)
                {
                    Thread.Sleep(5);
                    continue;
                }
                string carNum = "";
                // Trolley frame: 23 bytes, 0x7e 0x0a header, length byte 23, type 0x50, ending
                // 0x0d 0x0a.
                if (data.Length == carCodelength && data[0] == 0x7e && data[1] == heartlength && data[2] == carCodelength &&
                    data[3] == 0x50 && data[21] == 0x0d && data[22] == heartlength)
                {
                    // Bytes 4-5 hold a big-endian trolley number, reversed for BitConverter on a
                    // little-endian host; for example 0x01 0x2C gives "300".
                    carNum = BitConverter.ToUInt16(data.Skip(4).Take(2).Reverse().ToArray(), 0).ToString();
                    //小车号来临时发送对应小车号确认包
                    if (data[7] == 0x01)
                    {
                        // Byte 7 equal to 0x01 gives "DWS", any other value "SSP".
                        equipmentType = "DWS";
                    }
                    else
                    {
                        equipmentType = "SSP";
                    }
                    // Equipment code, device type and weight mode keep the latest trolley frame's
                    // values, and BuildData reads them for every later upload.
                    equipmentCode = data[8].ToString();
                    weightMode = data[20];

                    // Stamped with the time of receipt, which BindPackageID compares with scan
                    // timestamps.
                    var packageID =
                        new PackageIDMatch()
                        {
                            PackageID = carNum,
                            TimeStamp = DateTimeHelper.ToUnixTimeStamp(DateTime.Now)
                        };
                    lock (packageIdList)
                    {
                        packageIdList.Add(packageID);
                        LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][processReceive] 收到小车号: {0}.",carNum);

                        // At 65 entries the oldest is removed, so at most 64 unmatched trolley
                        // numbers are kept.
                        if (packageIdList.Count > MaxQueueCount)
                        {
                            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][processReceive] " +
                        "存储小车号达到上限,丢弃一个小车号:小车号 {0},时间戳.", packageIdList[0].PackageID, packageIdList[0].TimeStamp);
                            packageIdList.RemoveAt(0);
                        }
                    }
                    // Acknowledges the trolley frame by echoing it with the type byte changed to
                    // 0x60; DecodePacket returns a new array for each frame, so changing it here
                    // does not touch the next one.
                    Task.Run(() =>
                    {
                        data[3] = 0x60;
                        SendData(data);
                    });
                }
                else if (data.Length == heartlength && data[0] == 0x7e && data[1] == heartlength && data[2] == heartlength &&
                         data[3] == 0x70 && data[8] == 0x0d && data[9] == heartlength)
                {
                    // Heartbeat frame: 10 bytes, type 0x70, ending 0x0d 0x0a; its bytes 4-5 are
                    // echoed in the reply.
                    LogHelper.Log.DebugFormat(
                        "[PluginEVDATRA][EVDATRAComponent][processReceive] 收到心跳包确认信息: {0}.",
                        BitConverter.ToString(data));

                    Task.Run(() =>
                    {
                        SendPLCHeart(data.Skip(4).Take(2).ToArray());
                    });
                }
                else
                {
                    LogHelper.Log.ErrorFormat(
                        "[PluginEVDATRA][EVDATRAComponent][processReceive] 收到未知的信息: {0}.",
                        BitConverter.ToString(data));
                }
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Builds the 10-byte heartbeat reply: 0x7e 0x0a, length 10, type 0x80, the two echoed
        /// bytes, the camera bitmask, a zero byte and 0x0d 0x0a.
        /// </summary>
        private void SendPLCHeart(byte[] packageTime)
        {
            List<byte> packet = new List<byte>();
            packet.Add(0x7e);
            packet.Add(0x0a);
            packet.Add(heartlength);
            packet.Add(0x80);
            packet.Add(packageTime[0]);
            packet.Add(packageTime[1]);
            packet.Add(CAMERA_STATE_CODE);
            packet.Add(0x00);
            packet.Add(0x0d);
            packet.Add(0x0a);
            SendData(packet.ToArray());
            LogHelper.Log.DebugFormat(
                "[PluginEVDATRA][EVDATRAComponent][SendHeart] 发送心跳: {0}",
                BitConverter.ToString(packet.ToArray()));
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="bytes"></param>
        public bool SendData(byte[] bytes)
        {
            // Returns false when the PLC server failed to start or Stop has nulled it, or when
            // Send reports no bytes written.
            if (server != null)
            {
                LogHelper.Log.DebugFormat(
                    "[PluginEVDATRA][EVDATRAComponent][SendData] Send Data: {0}",
                    BitConverter.ToString(bytes));
                if (server.Send(bytes) > 0)
                    return true;
            }
            return false;

        }

        /// <summary>
        /// 解包获得一串数据
        /// 注：该方法只扔掉无效数据，不会扔掉剩余未解包的数据
        /// 返回的数据为获取到的标准数据
        /// </summary>
        /// <returns></returns>
        public byte[] DecodePacket()
        {
            // The declared frame length is byte 2 of a buffer that getStartbyteData has already
            // trimmed to begin with 0x7e 0x0a; 0 means no usable header is buffered yet.
            int packageLength = getStartbyteData();
            if (packageLength == 0 || dataCache.Count < packageLength)
                return null;
            // Splits the buffer into the frame and the remainder, and writes the remainder back so
            // a partly received next frame stays buffered. For example, 30 buffered bytes with a
            // 23-byte frame leave 7 bytes.
            using (MemoryStream ms = new MemoryStream(dataCache.ToArray()))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                byte[] frame = reader.ReadBytes(packageLength);
                int rdDataLength = (int)(ms.Length - ms.Position);
                //终止位不扔掉，扔掉之前的无效字节
                dataCache.Clear();
                dataCache.AddRange(reader.ReadBytes(rdDataLength));

                return frame;
            }
        }

        /// <summary>
        /// Discards bytes one at a time until the buffer starts with 0x7e 0x0a, then returns byte
        /// 2. It returns 0 while fewer than three bytes remain, keeping a possible header start for
        /// the next call.
        /// </summary>
        private int getStartbyteData()
        {
            while (dataCache.Count > 0)
            {
                if (dataCache.Count < 3)
                {
                    return 0;
                }
                if (dataCache[0] == 0x7e && dataCache[1] == heartlength)
                {
                    return dataCache[2];
                }
                else
                {
                    // Removes the first element equal to dataCache[0], which is index 0 itself.
                    dataCache.Remove(dataCache[0]);
                }
            }
            return 0;
        }

        public override void Stop()
        {
            // Clearing the flag first lets the worker loops exit, so the Joins below can
            // return. Each loop sleeps for at most 2 s, so a Join waits at most about that long
            // after its thread's current pass.
            isRunning = false;
            LogisticsPlatformTools.EventCenter.Instance.Dettach(EventCenter.EventID.Message_Camera_OnlineStatus, OnCameraOffline);
            if (server != null)
            {
                // Nulled so SendData calls from pending acknowledgement tasks return false.
                server.Stop();
                server = null;
            }
            // The upstream-frame thread started in Start is not held in a field; it ends on its
            // own once its loop sees isRunning false.
            if (ReceiveTcpdataThread != null && ReceiveTcpdataThread.IsAlive)
            {
                ReceiveTcpdataThread.Join();
            }
            if (PLCStateThread != null && PLCStateThread.IsAlive)
            {
                PLCStateThread.Join();
            }
            if (handleQueueThread != null && handleQueueThread.IsAlive)
            {
                handleQueueThread.Join();
            }
            // The client is closed after HandleQueue has been joined, so no upload send overlaps
            // the close.
            if (client != null)
            {
                client.RawReceiveHandler -= ReceiveTcpBytes;
                client.Close();
            }
        }

        /// <summary>
        /// Maps the camera name to a position and rebuilds CAMERA_STATE_CODE from the set of
        /// offline positions.
        /// </summary>
        private void OnCameraOffline(EventData data)
        {
            if (data.Message is CameraStatusArgs)
            {
                CameraStatusArgs status = data.Message as CameraStatusArgs;
                // Only code cameras are searched; an event for any other key is logged with an
                // empty name and changes nothing.
                LogisticsPlatformConfig.RuntimeConfig.Camera cameradevice = RuntimeConfig.Instance.CodeCameras.Where(s => s.Key == status.CameraKey).FirstOrDefault();
                LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][OnCameraOffline] " +
                    "相机状态更新, 相机UserId: {0}, 相机状态: {1}.", cameradevice?.Name, cameradevice != null && cameradevice.IsOnline ? "在线" : "离线");
                if (cameradevice != null)
                {
                    int location = 0;
                    // Checked in this order, so a name containing both "up" and "left" is position
                    // 1; a name matching none becomes 0.
                    if (cameradevice.Name.Contains("up"))
                    {
                        location = 1;
                    }
                    else if (cameradevice.Name.Contains("front"))
                    {
                        location = 2;
                    }
                    else if (cameradevice.Name.Contains("back"))
                    {
                        location = 3;
                    }
                    else if (cameradevice.Name.Contains("left"))
                    {
                        location = 4;
                    }
                    else if (cameradevice.Name.Contains("right"))
                    {
                        location = 5;
                    }
                    else if (cameradevice.Name.Contains("down"))
                    {
                        location = 6;
                    }
                    else
                    {
                        location = 0;
                    }

                    if (location > -1)
                    {
                        // status.IsOnline, not the configured camera's flag, decides whether the
                        // position is removed from or added to the offline list; the Contains
                        // checks keep each position listed once.
                        if (status.IsOnline)
                        {
                            if (lostCam.Contains(location))
                            {
                                lostCam.Remove(location);
                            }
                        }
                        else
                        {
                            if (!lostCam.Contains(location))
                            {
                                lostCam.Add(location);
                            }
                        }
                        // Rebuilt from zero, so a camera coming back online clears its bit.
                        CAMERA_STATE_CODE = 0;
                        foreach (var lostLocation in lostCam)
                        {
                            // Each offline position sets its own bit. For example, front and left
                            // offline set bits 2 and 4, giving 0x14; down sets bit 6 and an
                            // unnamed camera (0) sets bit 0.
                            short s = (short)lostLocation;
                            if (s <= 6)
                                CAMERA_STATE_CODE = ReplaceTargetBit(s, true, CAMERA_STATE_CODE);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until a trolley number is bound or the window closes. Every 10
        /// ms it takes the first stored entry whose timestamp minus the scan timestamp lies in
        /// (min, max]. With -100 and 100 and a scan at T, entries from T-99 to T+100 qualify, and
        /// polling stops once now passes T+100. The bound entry is removed so it cannot serve a
        /// second package. Without a match, PackageID becomes "0" with the scan's timestamp. The
        /// result replaces whatever carData held.
        /// </summary>
        public void BindPackageID(ref CodeDataEVDATRA codeData)
        {
            string codeStr = string.Join(RuntimeConfig.Instance.OutputCfg.Dataformat.barcodeSegmentation, codeData.CodeList);
            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][BindPackageID] " +
                                     "条码开始匹配PackageID: 条码 {0}, 时间戳: {1}", codeStr, codeData.CodeTimeStamp);
            //获取包裹
            PackageIDMatch packageIdInfo = null;
            var codeTimeStamp = codeData.CodeTimeStamp;
            // The do-while makes at least one pass, so even a scan already older than the window
            // gets one check.
            do
            {
                lock (packageIdList)
                {
                    //小车号已返回
                    if (packageIdList.Count > 0)
                    {
                        packageIdInfo = packageIdList.Where(
                            s => s.TimeStamp - codeTimeStamp > bindInterval[0] && s.TimeStamp - codeTimeStamp <= bindInterval[1]).FirstOrDefault();

                    }

                }

                if (packageIdInfo != null)
                {
                    lock (packageIdList)
                    {
                        packageIdList.Remove(packageIdInfo);
                    }

                    LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][BindPackageID] " +
                        "匹配到 PackageID: {0}, PackageID时间戳: {1},条码: {2}, 条码时间戳: {3}, 匹配时间差: {4}, 基于触发时间耗时: {5} ms.",
                        packageIdInfo.PackageID, packageIdInfo.TimeStamp, codeStr, codeData.CodeTimeStamp,
                        codeData.CodeTimeStamp - packageIdInfo.TimeStamp,
                        DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codeData.CodeTimeStamp);
                    break;
                }
                else
                {
                    // Waiting and re-checking lets a trolley frame that arrives after the scan
                    // still be bound.
                    Thread.Sleep(10);
                    continue;
                }
            } while (DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codeData.CodeTimeStamp <= bindInterval[1]);

            // A matched entry with an empty PackageID is treated as no match too.
            if (packageIdInfo == null || string.IsNullOrEmpty(packageIdInfo.PackageID))
            {
                packageIdInfo = new PackageIDMatch()
                {
                    PackageID = "0",
                    TimeStamp = codeData.CodeTimeStamp
                };
                LogHelper.Log.ErrorFormat("[PluginEVDATRA][EVDATRAComponent][BindPackageID] " +
                    "No PackageID! PackageID设置为默认值0, 条码: {0}, 时间戳: {1}, 基于触发时间耗时: {2} ms.",
                    codeData.CodeList, DateTimeHelper.TimestampToDateTimeString(codeTimeStamp),
                    DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codeData.CodeTimeStamp);
            }

            codeData.carData = packageIdInfo;
        }

        /// <summary>
        /// Only results with OutputResult 1 are queued.
        /// </summary>
        public override void OnPacketResultReached(object o, BaseCodeData arg)
        {
            LogHelper.Log.Debug("[PluginEVDATRA][EVDATRAComponent][OnPacketResultReached] Start.");
            if (arg.OutputResult == 1)
            {
                //投送包裹信息--pelsalio
                ImageStorageInfo imageInfo = new ImageStorageInfo();
                // With source CodeCamera, NeedSaveImage decides by the single-camera policy;
                // image, time and camera are attached only when that policy has the code-camera
                // flag.
                imageInfo.CodeList = arg.CodeList;
                imageInfo.Source = ImageStorageConfig.ImageSource.CodeCamera;
                    if (NeedSaveImage(imageInfo))
                    {
                        imageInfo.Image = arg.OriImage;
                        imageInfo.Timestamp = arg.CodeTimeStamp;
                        imageInfo.CameraID = arg.CameraID;
                    }
                PackageIDMatch carInfo = null;
                // Takes PackageID from ExtraDict, or "0000" stamped now; HandleQueue's
                // BindPackageID replaces it either way.
                if (arg.ExtraDict.TryGetValue("PackageID", out var o1))
                {
                    carInfo = o1 as PackageIDMatch;
                }
                else
                {
                    carInfo = new PackageIDMatch
                    {
                        PackageID = "0000",
                        TimeStamp = DateTimeHelper.ToUnixTimeStamp(DateTime.Now)
                    };
                }

                // Barcodes come first, then QR codes; Union drops any code text that appears
                // twice.
                var codedata = new CodeDataEVDATRA
                {
                    CameraID = arg.CameraID,
                    CodeList = arg.CodesInfo.Where(s=>s.CodeTypeP == SingleCodeInfo.CodeType.BarCode).Select(s => s.Code).Union(arg.CodesInfo.Where(s=>s.CodeTypeP == SingleCodeInfo.CodeType.QRCode).Select(s => s.Code)).ToList(),
                    Weight = arg.Weight,
                    Length = arg.VolumeInfo.Length,
                    Width = arg.VolumeInfo.Width,
                    Height = arg.VolumeInfo.Height,
                    Volume = arg.VolumeInfo.Volume,
                    CodeTimeStamp = arg.CodeTimeStamp,
                    carData = carInfo,
                    ImageInfo = imageInfo,
                };

                lock (CodeDataList)
                {
                    // Counted under the lock so the count and HandleQueue's dequeue see the same
                    // queue; at 64 the result is not enqueued.
                    if (CodeDataList.Count < MaxQueueCount)
                    {
                        CodeDataList.Enqueue(codedata);
                    }
                }
            }
        }
        /// <summary>
        /// Makes six comma-joined file names from oldimagename by putting each of the first six
        /// cameras' two-character tags in place of cameraname and adding the image suffix. A camera
        /// named "front1" gives tag "F1", so "X_UP" with cameraname "UP" becomes "X_F1.jpg".
        /// </summary>
        private string GetnoreadImagenames(string oldimagename,string cameraname)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                string newImageSuffix = cameralist[i].Name;
                // First and last character of the name, upper-cased; a one-character name gives
                // that character twice.
                newImageSuffix = (newImageSuffix.Substring(0, 1) + newImageSuffix.Substring(newImageSuffix.Length - 1, 1)).ToUpper();
                var name = oldimagename.Replace(cameraname, newImageSuffix) + addImageSuffix;
                names.Add(name);
            }

            return string.Join(",", names);
        }

        /// <summary>
        /// Called from the client's receive path; only appends, leaving unframing to
        /// processReceive.
        /// </summary>
        public void ReceiveTcpBytes(byte[] packet)
        {
            lock (clientDataCache)
            {
                clientDataCache.AddRange(packet);
                LogHelper.Log.InfoFormat(
                    "[PluginEVDATRA][EVDATRAComponent][GetnoreadImagenames] 接收到TCP数据Bytes: {0}, String: {1}.",BitConverter.ToString(packet, 0), System.Text.Encoding.UTF8.GetString(packet));
            }
        }

        /// <summary>
        /// Unframes upstream replies one at a time under the buffer lock and only logs them.
        /// </summary>
        private void processReceive()
        {
            int receiveType = 0;
            int messageId = -1;
            while (isRunning)
            {
                byte[] body = null;
                lock (clientDataCache)
                {
                    // receiveType and messageId are reset by each DecodePacket call, so the log
                    // shows this frame's values.
                    body = DecodePacket(out receiveType, out messageId);
                }
                if (body == null)
                {
                    Thread.Sleep(5);
                    continue;
                }
                LogHelper.Log.InfoFormat
                    ("[PluginEVDATRA][EVDATRAComponent][processReceive] " +
                        "解析获得数据: service: {0}, messageId: {1}, messageString: {2}.", receiveType, messageId,
                        Encoding.UTF8.GetString(body));
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// The heartbeat body is JSON with the line code, device code, device type and a ready
        /// flag, framed as type 1930 with message code 0.
        /// </summary>
        private byte[] getHeartbeat()
        {
            RequestHeartdata packet = new RequestHeartdata();
            packet.lineCode = lineCode;
            packet.deviceCode = deviceCode;
            packet.deviceType = deviceType;
            packet.isReady = true;
            string jsonstr = LogisticsPlatformTools.JsonHelper.SerializeObject(packet, false);
            return EncodePacket(Encoding.UTF8.GetBytes(jsonstr), 1930, 0);
        }

        /// <summary>
        /// Handles one package per pass: dequeue, bind a trolley number (which may wait until the
        /// binding window has closed), build and send the frame, then record the outcome. It sleeps
        /// 100 ms when the queue is empty; any exception is logged and the loop goes on with the
        /// next package.
        /// </summary>
        private void HandleQueue()
        {
            while (isRunning)
            {
                try
                {
                    CodeDataEVDATRA codedata = null;
                    lock (CodeDataList)
                    {
                        if (CodeDataList.Count > 0)
                        {
                            codedata = CodeDataList.Dequeue();
                        }
                    }

                    if (codedata == null)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    BindPackageID(ref codedata);
                    var codeStr = string.Join(RuntimeConfig.Instance.OutputCfg.Dataformat.barcodeSegmentation, codedata.CodeList);
                    var codeTimeStamp = codedata.CodeTimeStamp;
                    LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] 开始处理包裹, 条码: {0}, 时间戳: {1}.",
                        codeStr, DateTimeHelper.TimestampToDateTimeString(codeTimeStamp));

                    var startTime = DateTime.Now;
                    var sendPacked = BuildData(codedata);
                    // A send result above 0 counts as uploaded; the same test sets the uploaded
                    // flag in WriteUploadStatus.
                    var sendCount = client.Send(sendPacked);
                    if (sendCount > 0)
                    {
                        LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] " +
                            "发送包裹信息成功, 条码: {0}, 小车号: {1}, 当前基于触发耗时: {2} ms.",
                            codeStr, codedata.carData.PackageID, DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codedata.CodeTimeStamp);
                    }
                    else
                    {
                        LogHelper.Log.ErrorFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] " +
                            "发送包裹信息失败, 条码: {0}, 小车号: {1}, 当前基于触发耗时: {2} ms.",
                            codeStr, codedata.carData.PackageID, DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codedata.CodeTimeStamp);
                    }

                    LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] " +
                        "发送包裹信息, 耗时: {0} ms, 发送字节数: {1}.", (DateTime.Now - startTime).TotalMilliseconds,
                        sendCount);

                    // The database update matches by the joined code string and scan timestamp, so
                    // the same separator as the frame's billCode is used.
                    var codedataTmp = new CodeData()
                    {
                        CodeList = string.Join(RuntimeConfig.Instance.OutputCfg.Dataformat.barcodeSegmentation, codedata.CodeList),
                        CodeTimeStamp = codedata.CodeTimeStamp
                    };
                    WriteUploadStatus(codedataTmp, sendCount > 0);

                    LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] " +
                        "包裹信息处理总耗时, 条码: {0}, 耗时: {1} ms.",
                        codeStr,
                        DateTimeHelper.ToUnixTimeStamp(DateTime.Now) - codeTimeStamp);
                }
                catch (Exception ex)
                {
                    LogHelper.Log.ErrorFormat("[PluginEVDATRA][EVDATRAComponent][HandleQueue] Error :{0}!", ex.ToString());

                }
            }
        }

        /// <summary>
        /// Treats d as Unix milliseconds: appending "0000" multiplies by 10000, turning ms into 100
        /// ns ticks, which are added to the Unix epoch converted to local time. For d = 1500 the
        /// string is "15000000", i.e. 1.5 s after the epoch.
        /// </summary>
        public static DateTime ConvertLongDateTime(long d)
        {
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            long lTime = long.Parse(d + "0000");
            TimeSpan toNow = new TimeSpan(lTime);
            return dtStart.Add(toNow);
        }


        /// <summary>
        /// Maps a bound package onto the upstream JSON record and frames it as type 1980 with the
        /// next codenum as message code. Besides the package data it copies the device settings
        /// read in Start and the equipment fields last set by a PLC trolley frame.
        /// </summary>
        private byte[] BuildData(CodeDataEVDATRA codeData)
        {
            codenum++;

            // carNum is the part of PackageID before any underscore, so a plain trolley number
            // like "300" is sent as it is.
            var carnums = codeData.carData.PackageID.Split('_');
            RequstDataModel packetmodel = new RequstDataModel();
            if (carnums.Length >= 1)
            {
                packetmodel.carNum = carnums[0];
            }
            else
            {
                packetmodel.carNum = "0000";
            }
            packetmodel.coordinate = "";
            // billType is 105 for two or more codes, 101 for a single "noread", and otherwise 100,
            // which also covers an empty code list.
            if (codeData.CodeList.Count >= 2)
            {
                packetmodel.billType = "105";
            }
            else
            {
                if (codeData.CodeList.Count == 1 && codeData.CodeList[0] == "noread")
                {
                    packetmodel.billType = "101";
                }
                else
                {
                    packetmodel.billType = "100";
                }
            }
            packetmodel.billCode = string.Join(RuntimeConfig.Instance.OutputCfg.Dataformat.barcodeSegmentation, codeData.CodeList);
            if (carnums.Length >= 1)
            {
                // billId is the bound trolley entry's timestamp, or the scan timestamp when
                // BindPackageID found no match.
                packetmodel.billId = codeData.carData.TimeStamp.ToString();
            }
            else
            {
                packetmodel.billId = "FFFFFFFF";

            }
            packetmodel.lineCode = lineCode;
            packetmodel.lineName = lineName;
            packetmodel.deviceId = deviceId;
            packetmodel.deviceType = deviceType;
            packetmodel.deviceCode = deviceCode;
            packetmodel.deviceName = deviceName;
            packetmodel.imageName = "billcode_billID_ timeStamp.jpg";
            packetmodel.imagePath = "/DWS/DWS001/";
            // This value feeds only the week calculation; the printed date parts below come from
            // DateTimeHelper.TimestampToDateTime.
            DateTime currentDate = ConvertLongDateTime(codeData.CodeTimeStamp);
            int dayOfYear = currentDate.DayOfYear;
            DateTime beginningOfYear = new DateTime(currentDate.Year, 1, 1);
            // days is 7 minus Jan 1's weekday (Sunday = 0), and the integer division truncates
            // toward zero. In a year whose Jan 1 is a Monday, days = 6; on the 14th, a Sunday, the
            // week is (14 - 6 - 0) / 7 + 2 = 3, so the timestamp reads yyyy.01.3.14 HH:mm:ss:fff.
            int days = 7 - (int)beginningOfYear.DayOfWeek;
            int weekOfYear = (((dayOfYear - days - (int)currentDate.DayOfWeek) / 7) + 2);
            packetmodel.timeStamp = DateTimeHelper.TimestampToDateTime(codeData.CodeTimeStamp).ToString("yyyy.MM.") + weekOfYear + DateTimeHelper.TimestampToDateTime(codeData.CodeTimeStamp).ToString(".dd HH:mm:ss:fff");
            // weightMode comes from byte 20 of the latest PLC trolley frame (1 before any
            // arrives); any other value sends weight -1. Both branches refresh the client's
            // heartbeat from the current settings.
            if (weightMode == 1)
            {
                packetmodel.weight = codeData.Weight;
                client.HeartContent = getHeartbeat();
            }
            else
            {
                packetmodel.weight = -1;
                client.HeartContent = getHeartbeat();
            }
            // Dimensions are truncated to whole numbers by the int casts.
            packetmodel.length = (int)codeData.Length;
            packetmodel.width = (int)codeData.Width;
            packetmodel.height = (int)codeData.Height;
            packetmodel.packageType = "1";
            packetmodel.stageCode = "";
            packetmodel.upperType = "1";
            packetmodel.taskType = "0";
            packetmodel.vertexOne = "";
            packetmodel.vertexTwo = "";
            packetmodel.vertexThree = "";
            packetmodel.vertexFour = "";

            packetmodel.floor = floor.ToString();
            packetmodel.equipmentCode = equipmentCode;
            packetmodel.equipmentType = equipmentType;
            string jsonstr = LogisticsPlatformTools.JsonHelper.SerializeObject(packetmodel, false);

            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][BuildData] TCP上报条码信息: {0}.", jsonstr);
            return EncodePacket(Encoding.UTF8.GetBytes(jsonstr), 1980, codenum);
        }

        /// <summary>
        /// Builds the remote folder for an image: the name of the local storage directory for that
        /// source, then the upload folder pattern filled from the current time. The result goes
        /// through FtpUrlBuilder, and the file name is removed again.
        /// </summary>
        private string GetUploadDirs(ImageStorageConfig.ImageSource imagetypeenum, string filename)
        {
            string storageDir = String.Empty;
            ConstVar.ImageSourceDirDict.TryGetValue(imagetypeenum, out storageDir);
            if (!String.IsNullOrEmpty(storageDir))
            {
                storageDir = System.IO.Path.Combine(RuntimeConfig.Instance.ImageStorage.Dir, storageDir);
            }
            DirectoryInfo dir = new DirectoryInfo(storageDir);
            string topdirname = dir.Name;
            string subpath = string.Empty;
            DateTime now = DateTime.Now;
            string pattern = string.Empty;
            if (RuntimeConfig.Instance.OutputCfg.ImageUploadconfig.UploadFolder != null)
            {
                pattern = RuntimeConfig.Instance.OutputCfg.ImageUploadconfig.UploadFolder;
            }
            else
            {
                pattern = "{yyyy}/{MM}/{dd}/{hh}";
            }
            // Placeholders are filled without zero padding, so with the default pattern, hour 9 of
            // day 5 of month 3 gives "/3/5/9" after the year.
            string subPath = pattern.Replace("{yyyy}", now.Year.ToString()).Replace("{MM}", now.Month.ToString()).Replace("{dd}", now.Day.ToString()).Replace("{hh}", now.Hour.ToString());
            subpath = subPath.Replace('/', Path.AltDirectorySeparatorChar);
            subpath = topdirname + "/" + subpath;
            string relativepath = subpath + "/" + filename;
            // Replace removes every occurrence of filename in the URL, not only the trailing one.
            return FtpUrlBuilder(relativepath).Replace(filename, "");

        }



        private string FtpUrlBuilder(string urlStr)
        {

            string Url = RuntimeConfig.Instance.OutputCfg.Ftpconfig.Url;
            urlStr = urlStr.Replace("\\", "/");
            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][FtpUrlBuilder] 上传路径: {0}.", urlStr);
            Url = Url.Replace("ftp://", "");
            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][FtpUrlBuilder] replace:ftp://: {0}.", Url);
            string geturl = Url.Split('/')[0];
            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][FtpUrlBuilder] 上传地址url: {0}.", geturl);
            StringBuilder url = new StringBuilder();
            url.Append(Url);
            if (Url.EndsWith("/"))
            {
                if (urlStr.StartsWith("/"))
                {
                    url.Append(urlStr.Substring(1, urlStr.Length - 1));
                }
                else
                {
                    url.Append(urlStr);
                }
            }
            else
            {
                if (urlStr.StartsWith("/"))
                {
                    url.Append(urlStr);
                }
                else
                {
                    url.AppendFormat("/{0}", urlStr);
                }
            }

            LogHelper.Log.InfoFormat("[PluginEVDATRA][EVDATRAComponent][FtpUrlBuilder] 上传绝对路径: {0}.", url);
            // StringBuilder.Replace removes every occurrence of the host text, wherever it appears
            // in the path.
            url.Replace(geturl, "");

            return url.ToString();
        }

        /// <summary>
        /// Upstream frame: a 4-byte big-endian length counting type, code and body (body + 8), then
        /// big-endian type and code, then the body. A 100-byte body of type 1980 with code 5 starts
        /// 00 00 00 6C 00 00 07 BC 00 00 00 05.
        /// </summary>
        public byte[] EncodePacket(byte[] data, int msgtype, int msgcode)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {

                writer.Write(Int32tobigduanBytes(data.Length + 8));
                writer.Write(Int32tobigduanBytes(msgtype));
                writer.Write(Int32tobigduanBytes(msgcode));
                writer.Write(data);
                //写入到Stream回读字节
                byte[] encodeBytes = new byte[(int)ms.Length];
                Buffer.BlockCopy(ms.GetBuffer(), 0, encodeBytes, 0, (int)ms.Length);
                return encodeBytes;
            }
        }


        /// <summary>
        /// Reverses BitConverter's bytes, giving big-endian order on a little-endian host; 1930
        /// becomes 00 00 07 8A.
        /// </summary>
        private byte[] Int32tobigduanBytes(int num)
        {
            return System.BitConverter.GetBytes(num).Reverse().ToArray();
        }
        /// <summary>
        /// Inverse of Int32tobigduanBytes; reads the four bytes it is given.
        /// </summary>
        private int bigduanBytestoInt32(byte[] bytes)
        {
            return BitConverter.ToInt32(bytes.Reverse().ToArray(), 0);
        }



        /// <summary>
        /// Takes one upstream frame from clientDataCache, which the caller must hold locked. The
        /// length prefix counts type, code and body, so a frame is complete once that many bytes
        /// follow the prefix; until then null is returned and the buffer is left as is. Bytes after
        /// the frame stay buffered for the next call. For example, prefix 0x14 means a 12-byte
        /// body.
        /// </summary>
        public byte[] DecodePacket(out int receivetype, out int messageid)
        {
            receivetype = 0;
            messageid = -1;
            if (clientDataCache.Count < 4)
            {
                return null;
            }
            using (MemoryStream ms = new MemoryStream(clientDataCache.ToArray()))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                int length = bigduanBytestoInt32(reader.ReadBytes(4));
                int rdDataLength = (int)(ms.Length - ms.Position);
                if (length > rdDataLength)
                {
                    return null;
                }
                receivetype = bigduanBytestoInt32(reader.ReadBytes(4));
                messageid = bigduanBytestoInt32(reader.ReadBytes(4));
                byte[] body = reader.ReadBytes(length - 8);
                clientDataCache.Clear();
                rdDataLength = (int)(ms.Length - ms.Position);
                clientDataCache.AddRange(reader.ReadBytes(rdDataLength));
                return body;
            }
        }

        /// <summary>
        /// Local directory for an image: storage root, the source's sub-directory, and a
        /// zero-padded yyyy/MM/dd/HH folder taken from the image timestamp.
        /// </summary>
        private string GetStorageDir(ImageStorageInfo imageInfo)
        {
            string storageDir = String.Empty;
            ConstVar.ImageSourceDirDict.TryGetValue(imageInfo.Source, out storageDir);
            DateTime dt = DateTimeHelper.TimestampToDateTime(imageInfo.Timestamp);
            string subPath = dt.ToString("yyyy/MM/dd/HH");
            return System.IO.Path.Combine(m_storageConfig.Dir, storageDir,
                        subPath.Replace('/', Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Fills the configured name pattern's code, camera, result, device, pipeline,
        /// timestamp-index and Time placeholders. It then cuts the name to 200 characters and
        /// replaces : ? * &lt; &gt; " | / and \ with '_'.
        /// </summary>
        private string GetFileName(ImageStorageInfo imageInfo, out string cameraName)
        {
            string fileName = string.Empty;
            cameraName = string.Empty;
            DateTime timeStamp = DateTimeHelper.TimestampToDateTime(imageInfo.Timestamp).ToLocalTime();

            // Result tag: GR by default, MR for more than one code, NR for a single "noread".
            string prefix = "GR";
            if (imageInfo.Source == ImageStorageConfig.ImageSource.OriginCamera)
            {
                // For original-camera images, the first non-code camera identified as industrial
                // gives the name; otherwise the camera whose key equals CameraID does.
                var cam = RuntimeConfig.Instance.NonCodeCameras.Where(
                    s => CameraOperate.isIndustrialCamera(CameraOperate.GetDeviceInfo(s.ID))).FirstOrDefault();
                if (cam != null)
                {
                    cameraName = cam.Name;
                }
            }
            else
            {
                cameraName = RuntimeConfig.Instance.AllCameras.Where(s => s.Key == imageInfo.CameraID)
                    .Select(s => s.Name).FirstOrDefault();
            }
            if (!String.IsNullOrEmpty(cameraName))
            {
                // Shortened to the first and last character, upper-cased, as in
                // GetnoreadImagenames; "left1" becomes "L1".
                cameraName = (cameraName.Substring(0, 1) + cameraName.Substring(cameraName.Length - 1, 1)).ToUpper();
            }
            if (String.IsNullOrEmpty(cameraName))
            {
                cameraName = "NOCAMNAME";
            }

            if (imageInfo.CodeCount > 1)
            {
                prefix = "MR";
            }
            else if (imageInfo.CodeCount == 1 && imageInfo.CodeList[0] == "noread")
            {
                prefix = "NR";
            }
            fileName = m_storageConfig.NamePatternFormat;
            fileName = fileName.Replace("{Code}", string.Join(RuntimeConfig.Instance.OutputCfg.Dataformat.barcodeSegmentation, imageInfo.CodeList))
                                .Replace("{CameraName}", cameraName)
                                .Replace("{Result}", prefix)
                                .Replace("{DeviceName}", RuntimeConfig.Instance.DeviceInfoCfg.DeviceName)
                                .Replace("{Pipeline}", RuntimeConfig.Instance.DeviceInfoCfg.Pipeline)
                                .Replace("{TimeStampIndex}", imageInfo.Timestamp.ToString());
            try
            {
                Match match = Regex.Match(fileName, regexStr);
                // The text after "Time" inside the braces is the format: "{TimeyyyyMMdd}" gives
                // "yyyyMMdd", while "{Time}" or no match falls back to yyyyMMddHHmmssfff.
                var patternTime = match.Value.Trim('{', '}').Replace("Time", "");
                var time = timeStamp.ToLocalTime().ToString("yyyyMMddHHmmssfff");
                if (!string.IsNullOrEmpty(patternTime))
                {
                    time = timeStamp.ToLocalTime().ToString(patternTime);
                }

                // Any exception in this block, such as one from an invalid format string, is
                // swallowed, and the placeholder stays in the name.
                fileName = Regex.Replace(fileName, regexStr, time);
            }
            catch
            {

            }
            // Keeps the first 200 characters of a longer name.
            fileName = fileName.Length > 200 ? fileName.Substring(0, fileName.Length - (fileName.Length - 200)) : fileName;
            if (!String.IsNullOrEmpty(fileName))
            {
                // Runs after the time is inserted, so a format containing "HH:mm" ends up as
                // "HH_mm".
                fileName = fileName
                    .Replace(":", "_")
                    .Replace("?", "_")
                    .Replace("*", "_")
                    .Replace("<", "_")
                    .Replace(">", "_")
                    .Replace("\"", "_")
                    .Replace("|", "_")
                    .Replace("/", "_")
                    .Replace("\\", "_");
            }
            return fileName;
        }
        /// <summary>
        /// For all-camera images, picks a policy from the code count and checks it; otherwise
        /// checks the single-camera policy for the source's flag. With no codes, policy stays the
        /// enum's zero value, and HasFlag of zero is true, so the image is kept.
        /// </summary>
        private bool NeedSaveImage(ImageStorageInfo imageInfo)
        {

            if (imageInfo.Source == ImageStorageConfig.ImageSource.AllCamera)
            {
                ImageStorageConfig.StoragePolicy policy = default(ImageStorageConfig.StoragePolicy);
                if (imageInfo.CodeCount == 1 && imageInfo.CodeList[0] == "noread")
                {
                    policy = ImageStorageConfig.StoragePolicy.CodeNoRead;
                }
                else if (imageInfo.CodeCount == 1 && imageInfo.CodeList[0] != "noread")
                {
                    policy = ImageStorageConfig.StoragePolicy.Normal;
                }
                else if (imageInfo.CodeCount > 1)
                {
                    policy = ImageStorageConfig.StoragePolicy.MultiCode;
                }
                if (!m_storageConfig.AllCameraStoragePolicy.HasFlag(policy))
                {
                    return false;
                }
            }
            else
            {
                if (!m_storageConfig.SingleCameraPolicy.HasFlag(imageInfo.Source))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Posts a database update for the history row with this code string and timestamp: it sets
        /// the uploaded flag and time and adds one to uploadCount from its stored value. A
        /// successful upload also raises the active-state event with the same data.
        /// </summary>
        private void WriteUploadStatus(CodeData codedata, bool uploadOK)
        {
            LogHelper.Log.DebugFormat("[PluginEVDATRA][EVDATRAComponent][WriteUploadStatus] Write upload status, code: {0}, uploaded: {1}", codedata.CodeList, uploadOK);
            var setValuepairs = new[]
            {
                    new SQLiteFieldVariant("uploaded", uploadOK ? 1 : 0, true),
                    new SQLiteFieldVariant("uploadTime", DateTimeHelper.ToUnixTimeStamp(DateTime.Now), true),
                    new SQLiteFieldVariant(SQLiteFieldVariant.ValueType.FromFields, "uploadCount",
                                            "uploadCount + 1", false),
                };
            var condition = new HistoryTableDefault.UpdateCondition
            {
                Code = codedata.CodeList,
                Timestamp = codedata.CodeTimeStamp,
            };
            var updateInfo = new DatabaseUpdateInfo
            {
                Values = setValuepairs.ToList(),
                Condition = condition
            };

            EventCenter.Instance.Notify(EventCenter.EventID.Msg_DataBase_Update, new EventData(this, updateInfo));

            if (uploadOK)
            {
                EventCenter.Instance.Notify(EventCenter.EventID.Msg_ActiveState_EventId, new EventData(this, codedata));
            }
        }
        /// <summary>
        /// Sets or clears bit location of byteSource: location 2 with value true ORs in 0x04, and
        /// with false ANDs with 0xFB.
        /// </summary>
        public static byte ReplaceTargetBit(short location, bool value, byte byteSource)
        {
            if (value)
                byteSource |= (byte)(1 << location);
            else
                byteSource &= (byte)~(1 << location);
            return byteSource;
        }
    }
}
