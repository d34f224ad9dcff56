/*
 * Accepts TCP connections on ip:port and keeps only the latest as client, reading each connection
 * on its own background thread and raising every received chunk through RawMsgReceiveHandler. Send
 * writes to whichever client is current. The listener and client are shared by the accept loop,
 * the reader threads, Send and Stop, all under sync. Start must run before anything is accepted,
 * and Stop ends the accept loop. ReadUntilClosed and Write are static so that SocketClient reads
 * and writes its connection the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LogisticsPlatformTools;

namespace PlatformPlugin.Utility
{
    /// <summary>
    /// The TCP server that the line PLC connects to. One PLC is served at a time: a new connection
    /// takes the place of the old one.
    /// </summary>
    public class SocketServer
    {
        private readonly string ip;
        private readonly int port;
        private readonly object sync = new object();
        private TcpListener listener;
        private TcpClient client;

        public event Action<byte[]> RawMsgReceiveHandler;

        public SocketServer(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        public bool IsConnect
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
        /// Listens on ip:port. Returns 0 when listening, also when it already was, and -1 when it
        /// cannot listen.
        /// </summary>
        public int Start()
        {
            TcpListener started;
            lock (sync)
            {
                // A second Start while listening returns 0 without opening another listener or
                // accept thread.
                if (listener != null)
                {
                    return 0;
                }
                try
                {
                    started = new TcpListener(IPAddress.Parse(ip), port);
                    started.Start();
                }
                catch (Exception ex) when (ex is SocketException || ex is FormatException)
                {
                    LogHelper.Log.ErrorFormat("[PluginEVDATRA][SocketServer][Start] Cannot listen on {0}:{1}: {2}", ip, port, ex.Message);
                    return -1;
                }
                // The listener is stored only after it has started, so a failed Start leaves it
                // null and a later Start tries again.
                listener = started;
            }
            // The loop is handed its own listener so that it can tell later whether that listener
            // is still the current one.
            new Thread(() => AcceptLoop(started)) { IsBackground = true }.Start();
            LogHelper.Log.InfoFormat("[PluginEVDATRA][SocketServer][Start] Listening on {0}:{1}.", ip, port);
            return 0;
        }

        private void AcceptLoop(TcpListener owner)
        {
            while (true)
            {
                TcpClient accepted;
                try
                {
                    // This blocks until a PLC connects. Stop's listener.Stop makes it throw, which
                    // ends the loop.
                    accepted = owner.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                lock (sync)
                {
                    // After Stop, or after Stop followed by a new Start, this loop's listener is
                    // no longer current. The late connection is closed and this loop ends.
                    if (listener != owner)
                    {
                        accepted.Close();
                        return;
                    }
                    // Closing the replaced connection makes its reader thread's Read fail, so that
                    // thread finishes.
                    client?.Close();
                    client = accepted;
                }
                LogHelper.Log.InfoFormat("[PluginEVDATRA][SocketServer][AcceptLoop] PLC connected from {0}.", accepted.Client.RemoteEndPoint);
                new Thread(() =>
                {
                    ReadUntilClosed(accepted, bytes => RawMsgReceiveHandler?.Invoke(bytes));
                    lock (sync)
                    {
                        // The field is cleared only if it still holds this connection. Otherwise
                        // an old reader ending after a replacement would drop the newer PLC.
                        if (client == accepted)
                        {
                            client = null;
                        }
                    }
                    LogHelper.Log.Info("[PluginEVDATRA][SocketServer][AcceptLoop] PLC disconnected.");
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Sends to the connected PLC. Returns the bytes sent, 0 when no PLC is connected or the
        /// write fails.
        /// </summary>
        public int Send(byte[] data)
        {
            TcpClient target;
            lock (sync)
            {
                target = client;
            }
            // A failed write does not clear client here. It is cleared when its reader thread
            // ends, when another PLC connects, or by Stop.
            return target != null && Write(target, data) ? data.Length : 0;
        }

        public void Stop()
        {
            lock (sync)
            {
                listener?.Stop();
                listener = null;
                client?.Close();
                client = null;
            }
            LogHelper.Log.InfoFormat("[PluginEVDATRA][SocketServer][Stop] Stopped listening on {0}:{1}.", ip, port);
        }

        /// <summary>
        /// Hands each received chunk to received until the peer closes or the connection breaks,
        /// then closes the connection.
        /// </summary>
        internal static void ReadUntilClosed(TcpClient connection, Action<byte[]> received)
        {
            // The buffer is reused, so each chunk is copied before it is handed on. Chunks follow
            // TCP reads, not frames: one 23-byte frame may arrive as 10 bytes and then 13.
            var buffer = new byte[4096];
            try
            {
                var stream = connection.GetStream();
                int count;
                // Read returns 0 once the peer closes its side, which ends the loop without an
                // exception.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received(buffer.Take(count).ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
            // Reached after a normal close or one of the caught exceptions. Any other exception
            // skips it and ends the calling thread.
            connection.Close();
        }

        /// <summary>
        /// Writes the whole array, one writer at a time; false when the connection is gone.
        /// </summary>
        internal static bool Write(TcpClient connection, byte[] data)
        {
            try
            {
                // Locking on the connection keeps a heartbeat and another send from interleaving
                // their bytes.
                lock (connection)
                {
                    connection.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                LogHelper.Log.ErrorFormat("[PluginEVDATRA][SocketServer][Write] Send failed: {0}", ex.Message);
                return false;
            }
        }
    }
}
