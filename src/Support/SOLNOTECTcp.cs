using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// TCP client with optional TLS and a client certificate. A background thread receives and
    /// hands each read chunk to onRx. Callbacks may be null; none is raised after UnLink or
    /// Dispose, and an exception thrown by one goes to onException.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>The connection could not be made.</summary>
        public Action<Exception> onInvalidAddress;
        /// <summary>The TLS handshake failed.</summary>
        public Action<Exception> onTlsFailed;
        public Action<byte[]> onRx;
        public Action onConnected;
        /// <summary>Raised only for a connection that raised onConnected.</summary>
        public Action onDisconnected;
        /// <summary>Nothing received for heartbeatInterval + heartbeatTimeout seconds; the connection is dropped.</summary>
        public Action onHeartbeat;

        public bool traceRx = false;
        public bool useTls = false;
        /// <summary>After a failed attempt or a drop, tries again every 2 seconds until UnLink.</summary>
        public bool autoReconnect = false;
        /// <summary>Client certificate offered in the TLS handshake.</summary>
        public X509Certificate2 tlsCertificate;
        /// <summary>Seconds; 0 turns the heartbeat off.</summary>
        public int heartbeatInterval = 0;
        public int heartbeatTimeout = 0;

        private const int cRetryMs = 2000;
        private readonly object lockLink = new object();
        private readonly object lockTx = new object();
        private string host;
        private int port;
        private bool keepAlive = false;
        private volatile bool disposed = false;
        // Raised by every Link, UnLink and Dispose; a thread of an older generation stops quietly.
        private volatile int generation = 0;
        private TcpClient client;
        private Stream stream;
        private long lastRx;
        private Timer heartbeat;
        private X509Certificate remote;

        /// <summary>
        /// The server's certificate from the last handshake. Any certificate is accepted.
        /// </summary>
        public X509Certificate tlsRemoteCertificate { get { return this.remote; } }

        public bool isConnected { get { return this.stream != null; } }

        /// <summary>
        /// TCP keep-alive on every socket opened from now on.
        /// </summary>
        public void enableKeepAlive()
        {
            this.keepAlive = true;
        }

        /// <summary>
        /// Connects to host:port. wait false connects on a background thread and returns true;
        /// wait true connects (and handshakes) before returning whether that worked.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            this.log(string.Format("Link | {0}:{1} | wait {2}", host, port, wait));
            int gen;
            lock (this.lockLink)
            {
                if (this.disposed) return false;
                this.close();
                gen = ++this.generation;
                this.host = host;
                this.port = port;
                if (this.heartbeatInterval > 0 && this.heartbeat == null) this.heartbeat = new Timer(this.beat, null, 1000, 1000);
            }
            if (!wait)
            {
                this.start(delegate { this.run(gen); });
                return true;
            }
            bool linked = this.connect(gen);
            if (linked) this.start(delegate { this.receive(gen); if (this.autoReconnect && this.pause(gen)) this.run(gen); });
            else if (this.autoReconnect) this.start(delegate { if (this.pause(gen)) this.run(gen); });
            return linked;
        }

        /// <summary>
        /// Closes the connection and stops retrying.
        /// </summary>
        public void UnLink()
        {
            this.log("UnLink");
            lock (this.lockLink)
            {
                ++this.generation;
                this.close();
                Monitor.PulseAll(this.lockLink);
            }
        }

        public void Tx(byte[] data)
        {
            this.TxSend(data);
        }

        /// <summary>
        /// Writes data; false when not connected or the write failed.
        /// </summary>
        public bool TxSend(byte[] data)
        {
            Stream output = this.stream;
            if (output == null || data == null)
            {
                this.log("TxSend | not connected");
                return false;
            }
            try
            {
                lock (this.lockTx)
                {
                    output.Write(data, 0, data.Length);
                    output.Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                this.log("TxSend | " + e.Message);
                return false;
            }
        }

        public void Dispose()
        {
            this.log("Dispose");
            this.disposed = true;
            this.UnLink();
            lock (this.lockLink)
            {
                if (this.heartbeat != null) this.heartbeat.Dispose();
                this.heartbeat = null;
            }
        }

        private void start(ThreadStart body)
        {
            Thread thread = new Thread(body);
            thread.IsBackground = true;
            thread.Name = "SOLNOTECTcp";
            thread.Start();
        }

        private bool isCurrent(int gen)
        {
            return gen == this.generation && !this.disposed;
        }

        // Connect and receive until UnLink, or once without autoReconnect.
        private void run(int gen)
        {
            while (this.isCurrent(gen))
            {
                if (this.connect(gen)) this.receive(gen);
                if (!this.autoReconnect || !this.pause(gen)) return;
            }
        }

        // Waits the retry interval; false once the generation is over.
        private bool pause(int gen)
        {
            lock (this.lockLink)
            {
                if (!this.isCurrent(gen)) return false;
                Monitor.Wait(this.lockLink, SOLNOTECTcp.cRetryMs);
                return this.isCurrent(gen);
            }
        }

        private bool connect(int gen)
        {
            TcpClient socket = new TcpClient();
            Stream channel = null;
            lock (this.lockLink)
            {
                if (!this.isCurrent(gen)) { socket.Dispose(); return false; }
                // Kept here so that UnLink can abort a connect in progress.
                this.client = socket;
            }
            try
            {
                if (this.keepAlive) socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                socket.Connect(this.host, this.port);
                channel = socket.GetStream();
            }
            catch (Exception e)
            {
                this.drop(socket, null);
                this.log("connect | " + e.Message);
                if (this.isCurrent(gen)) this.fire("onInvalidAddress", delegate { if (this.onInvalidAddress != null) this.onInvalidAddress(e); });
                return false;
            }
            if (this.useTls)
            {
                try
                {
                    SslStream ssl = new SslStream(channel, false, this.validate, this.select);
                    channel = ssl;
                    X509CertificateCollection certificates = new X509CertificateCollection();
                    if (this.tlsCertificate != null) certificates.Add(this.tlsCertificate);
                    ssl.AuthenticateAsClient(this.host, certificates, false);
                }
                catch (Exception e)
                {
                    channel.Dispose();
                    this.drop(socket, null);
                    this.log("connect | TLS " + e.Message);
                    if (this.isCurrent(gen)) this.fire("onTlsFailed", delegate { if (this.onTlsFailed != null) this.onTlsFailed(e); });
                    return false;
                }
            }
            lock (this.lockLink)
            {
                if (!this.isCurrent(gen) || this.client != socket)
                {
                    channel.Dispose();
                    socket.Dispose();
                    return false;
                }
                this.lastRx = Environment.TickCount64;
                this.stream = channel;
            }
            this.log(string.Format("connect | connected {0}:{1}", this.host, this.port));
            this.fire("onConnected", delegate { if (this.onConnected != null) this.onConnected(); });
            return true;
        }

        private void receive(int gen)
        {
            TcpClient socket;
            Stream input;
            lock (this.lockLink)
            {
                socket = this.client;
                input = this.stream;
            }
            if (socket == null || input == null) return;
            byte[] buffer = new byte[8192];
            try
            {
                while (true)
                {
                    int size = input.Read(buffer, 0, buffer.Length);
                    if (size <= 0) break;
                    this.lastRx = Environment.TickCount64;
                    byte[] chunk = new byte[size];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, size);
                    if (this.traceRx) this.log("receive | bytes " + size);
                    if (!this.isCurrent(gen)) break;
                    this.fire("onRx", delegate { if (this.onRx != null) this.onRx(chunk); });
                }
            }
            catch (Exception e)
            {
                if (this.isCurrent(gen)) this.log("receive | " + e.Message);
            }
            // UnLink has already cleared the connection, so it raises nothing here.
            if (this.drop(socket, input) && this.isCurrent(gen))
            {
                this.log("receive | disconnected");
                this.fire("onDisconnected", delegate { if (this.onDisconnected != null) this.onDisconnected(); });
            }
        }

        // Closes a connection; true when it was still the current one.
        private bool drop(TcpClient socket, Stream channel)
        {
            bool current;
            lock (this.lockLink)
            {
                current = (this.client == socket);
                if (current)
                {
                    this.client = null;
                    this.stream = null;
                }
            }
            if (channel != null) channel.Dispose();
            socket.Dispose();
            return current;
        }

        // Called under lockLink.
        private void close()
        {
            if (this.stream != null) this.stream.Dispose();
            if (this.client != null) this.client.Dispose();
            this.stream = null;
            this.client = null;
        }

        private void beat(object state)
        {
            TcpClient socket = this.client;
            if (this.heartbeatInterval <= 0 || this.stream == null || socket == null) return;
            if (Environment.TickCount64 - this.lastRx < (this.heartbeatInterval + this.heartbeatTimeout) * 1000L) return;
            this.log("heartbeat | nothing received, dropping");
            this.lastRx = Environment.TickCount64;
            this.fire("onHeartbeat", delegate { if (this.onHeartbeat != null) this.onHeartbeat(); });
            // The receive thread sees the close, raises onDisconnected and retries.
            socket.Dispose();
        }

        private bool validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The TV's certificate is self-signed: any is accepted and kept.
            if (certificate != null) this.remote = new X509Certificate2(certificate);
            return true;
        }

        private X509Certificate select(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            // Offered whatever issuers the server names.
            return this.tlsCertificate;
        }

        private void fire(string name, Action call)
        {
            if (this.disposed) return;
            try
            {
                call();
            }
            catch (Exception e)
            {
                try
                {
                    if (this.onException != null) this.onException("SOLNOTECTcp." + name, e);
                }
                catch (Exception) { }
            }
        }

        private void log(string text)
        {
            this.fire("onConsole", delegate { if (this.onConsole != null) this.onConsole("SOLNOTECTcp." + text); });
        }
    }
}
