using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// UDP listener on a port of every local address (the mDNS listener): joins the group when the
    /// address is multicast, sends from the same port and hands each received datagram to
    /// onDataBytes from a receive thread.
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;
        /// <summary>
        /// Logs every received datagram through onConsole.
        /// </summary>
        public bool traceRx;
        /// <summary>
        /// IP TTL of multicast datagrams sent; applied by Start.
        /// </summary>
        public int multicastTtl = 1;

        private readonly IPAddress address;
        private readonly int port;
        private readonly bool reuseAddress;
        private readonly bool broadcast;
        private readonly bool multicastLoopback;
        private readonly bool backgroundThread;
        private Socket socket;
        private Thread thread;
        private volatile bool running;

        /// <summary>
        /// reuseAddress lets other listeners share the port, broadcast allows sending to broadcast
        /// addresses, multicastLoopback delivers own multicast sends back to this host, and
        /// backgroundThread keeps the receive thread from holding the process open.
        /// </summary>
        public SOLNOTECUdp(string address, int port, bool reuseAddress, bool broadcast, bool multicastLoopback, bool backgroundThread)
        {
            this.address = IPAddress.Parse(address);
            this.port = port;
            this.reuseAddress = reuseAddress;
            this.broadcast = broadcast;
            this.multicastLoopback = multicastLoopback;
            this.backgroundThread = backgroundThread;
        }

        /// <summary>
        /// True from a successful Start until Dispose or a receive failure.
        /// </summary>
        public bool IsRunning
        {
            get { return this.running; }
        }

        /// <summary>
        /// Binds the port on any address and starts the receive thread; failures go to onException.
        /// </summary>
        public void Start()
        {
            if (this.socket != null) return;
            try
            {
                this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, this.reuseAddress);
                this.socket.EnableBroadcast = this.broadcast;
                this.socket.Bind(new IPEndPoint(IPAddress.Any, this.port));
                if (this.isMulticast())
                {
                    this.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(this.address));
                    this.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, this.multicastLoopback);
                    this.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, this.multicastTtl);
                }
                this.running = true;
                this.thread = new Thread(this.rx) { IsBackground = this.backgroundThread, Name = "SOLNOTECUdp.rx " + this.port };
                this.thread.Start();
            }
            catch (Exception ex)
            {
                this.running = false;
                if (this.onException != null) this.onException("SOLNOTECUdp.Start", ex);
            }
        }

        /// <summary>
        /// Sends one datagram from the listening port; failures go to onException.
        /// </summary>
        public void Send(byte[] data, IPEndPoint to)
        {
            try
            {
                this.socket.SendTo(data, to);
            }
            catch (Exception ex)
            {
                if (this.onException != null) this.onException("SOLNOTECUdp.Send", ex);
            }
        }

        public void Dispose()
        {
            this.running = false;
            if (this.socket != null) this.socket.Close();
            // Waits briefly for the receive thread, so no datagram is delivered after Dispose returns.
            if (this.thread != null && this.thread != Thread.CurrentThread) this.thread.Join(1000);
        }

        /// <summary>
        /// IPv4 unicast addresses of the interfaces that are up; skipLoopback leaves out 127.x.
        /// </summary>
        public static List<UnicastIPAddressInformation> localAddresses(bool skipLoopback, Action<string> console, Action<string, Exception> exception)
        {
            List<UnicastIPAddressInformation> list = new List<UnicastIPAddressInformation>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (skipLoopback && IPAddress.IsLoopback(u.Address)) continue;
                        list.Add(u);
                        if (console != null) console("[SOLNOTECUdp] local address " + u.Address + " on " + ni.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                if (exception != null) exception("SOLNOTECUdp.localAddresses", ex);
            }
            return list;
        }

        private bool isMulticast()
        {
            byte first = this.address.GetAddressBytes()[0];
            return first >= 224 && first <= 239;
        }

        /// <summary>
        /// Receive loop; ends quietly when Dispose closes the socket.
        /// </summary>
        private void rx()
        {
            byte[] buffer = new byte[65536];
            while (this.running)
            {
                try
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = this.socket.ReceiveFrom(buffer, ref from);
                    byte[] data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    if (this.traceRx && this.onConsole != null) this.onConsole("[SOLNOTECUdp] rx " + n + "B from " + from);
                    if (this.onDataBytes != null) this.onDataBytes((IPEndPoint)from, data);
                }
                catch (Exception ex)
                {
                    if (!this.running) return;
                    this.running = false;
                    if (this.onException != null) this.onException("SOLNOTECUdp.rx", ex);
                }
            }
        }
    }
}
