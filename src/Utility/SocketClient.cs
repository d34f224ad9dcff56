using System;
using System.Net.Sockets;
using System.Threading;
using LogisticsPlatformTools;

namespace PlatformPlugin.Utility
{
    /// <summary>
    /// The TCP client to the sorting server. While connected it sends HeartContent every
    /// HeartInterval ms, the first one on connecting; with autoReconnect it connects again in the
    /// background whenever it is not connected, until Close.
    /// </summary>
    public class SocketClient
    {
        private const int ReconnectDelay = 1000;
        private readonly string ip;
        private readonly int port;
        private readonly bool autoReconnect;
        private readonly object sync = new object();
        private TcpClient client;
        private Thread keepAliveThread;
        // Set after a failed attempt, so that reconnecting logs only the first failure of a run.
        private bool failing;
        private volatile bool closed;

        public event Action<byte[]> RawReceiveHandler;

        public byte[] HeartContent { get; set; }

        public int HeartInterval { get; set; } = 5000;

        public SocketClient(string ip, int port, bool autoReconnect)
        {
            this.ip = ip;
            this.port = port;
            this.autoReconnect = autoReconnect;
        }

        private bool IsConnected
        {
            get
            {
                lock (sync)
                {
                    return client != null;
                }
            }
        }

        /// <summary>
        /// Returns 0 when connected, -1 when not; the heartbeat and, with autoReconnect, the
        /// reconnecting go on in the background either way.
        /// </summary>
        public int Connect()
        {
            var ret = TryConnect() ? 0 : -1;
            if (keepAliveThread == null)
            {
                keepAliveThread = new Thread(KeepAlive) { IsBackground = true };
                keepAliveThread.Start();
            }
            return ret;
        }

        private bool TryConnect()
        {
            var connection = new TcpClient();
            try
            {
                connection.Connect(ip, port);
            }
            catch (SocketException ex)
            {
                connection.Close();
                if (!failing)
                {
                    LogHelper.Log.ErrorFormat("[PluginEVDATRA][SocketClient][TryConnect] Cannot connect to {0}:{1}: {2}", ip, port, ex.Message);
                }
                failing = true;
                return false;
            }
            lock (sync)
            {
                if (closed)
                {
                    connection.Close();
                    return false;
                }
                client = connection;
            }
            failing = false;
            LogHelper.Log.InfoFormat("[PluginEVDATRA][SocketClient][TryConnect] Connected to {0}:{1}.", ip, port);
            new Thread(() =>
            {
                SocketServer.ReadUntilClosed(connection, bytes => RawReceiveHandler?.Invoke(bytes));
                Drop(connection);
            }) { IsBackground = true }.Start();
            return true;
        }

        private void Drop(TcpClient connection)
        {
            lock (sync)
            {
                if (client != connection)
                {
                    return;
                }
                client = null;
            }
            connection.Close();
            LogHelper.Log.InfoFormat("[PluginEVDATRA][SocketClient][Drop] Disconnected from {0}:{1}.", ip, port);
        }

        private void KeepAlive()
        {
            var lastHeart = DateTime.MinValue;
            while (!closed)
            {
                if (!IsConnected)
                {
                    if (!autoReconnect)
                    {
                        return;
                    }
                    Thread.Sleep(ReconnectDelay);
                    if (TryConnect())
                    {
                        lastHeart = DateTime.MinValue;
                    }
                    continue;
                }
                var heart = HeartContent;
                if (heart != null && (DateTime.Now - lastHeart).TotalMilliseconds >= HeartInterval)
                {
                    Send(heart);
                    lastHeart = DateTime.Now;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Disconnects for good: the heartbeat and the reconnecting end.
        /// </summary>
        public void Close()
        {
            TcpClient connection;
            lock (sync)
            {
                closed = true;
                connection = client;
            }
            if (connection != null)
            {
                Drop(connection);
            }
        }

        /// <summary>
        /// Returns the bytes sent, or -1 when not connected or the write fails.
        /// </summary>
        public int Send(byte[] data)
        {
            TcpClient connection;
            lock (sync)
            {
                connection = client;
            }
            if (connection == null)
            {
                return -1;
            }
            if (!SocketServer.Write(connection, data))
            {
                Drop(connection);
                return -1;
            }
            return data.Length;
        }
    }
}
