// Stand-in for an Android TV: its pairing and remote ports on 127.0.0.1. Not the TV's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;

namespace AndroidTVStandIn
{
    /// <summary>
    /// Pairs client certificates on the pairing port (showing its code as a printed line) and
    /// serves paired ones on the remote port: device info, power, app, volume and pings out; keys,
    /// app links and ping replies in, each printed.
    /// </summary>
    public class TvStandIn : IDisposable
    {
        public const string cVendor = "Stand-in Vendor";
        public const string cModel = "Stand-in TV";
        public const string cVersion = "1.0";
        private const int cFeatures = 622;
        public const int cVolumeMax = 100;
        public const int cVolume = 25;

        /// <summary>
        /// Every line the TV prints.
        /// </summary>
        public Action<string> onLine;

        private readonly int pairPort;
        private readonly int remotePort;
        private readonly object lockState = new object();
        private readonly List<TvLink> links = new List<TvLink>();
        private readonly List<TvLink> active = new List<TvLink>();
        private readonly List<Thread> threads = new List<Thread>();
        // Public keys (base64) of the client certificates that have paired.
        private readonly HashSet<string> paired = new HashSet<string>();
        private TcpListener pairListener;
        private TcpListener remoteListener;
        private Timer pinger;
        private int pings = 0;
        private volatile bool isClosing = false;
        private X509Certificate2 certificate;
        private bool power = true;
        private string app = "com.google.android.tvlauncher";

        private string _code;
        /// <summary>
        /// The last code shown; null before any.
        /// </summary>
        public string code { get { return this._code; } }

        public TvStandIn(int pairPort = SOLNOTECAndroidTV.cPairPort, int remotePort = SOLNOTECAndroidTV.cPort)
        {
            this.pairPort = pairPort;
            this.remotePort = remotePort;
        }

        public void Start()
        {
            string certificatePem, privateKeyPem;
            if (!SOLNOTECPem.selfSigned("Android TV stand-in", out certificatePem, out privateKeyPem)) throw new InvalidOperationException("TvStandIn.Start | no certificate");
            this.certificate = SOLNOTECPem.certificate(certificatePem, privateKeyPem);
            if (this.certificate == null) throw new InvalidOperationException("TvStandIn.Start | certificate does not load");
            // Both ports listen on the loopback address only, so unlike a real TV this one is
            // reachable only from the same machine.
            this.pairListener = new TcpListener(IPAddress.Loopback, this.pairPort);
            this.remoteListener = new TcpListener(IPAddress.Loopback, this.remotePort);
            this.pairListener.Start();
            this.remoteListener.Start();
            this.startThread(() => this.acceptLoop(this.pairListener, true));
            this.startThread(() => this.acceptLoop(this.remoteListener, false));
            this.pinger = new Timer((state) => this.ping(), null, 5000, 5000);
            this.line(string.Format("listening | pairing 127.0.0.1:{0} | remote 127.0.0.1:{1}", this.pairPort, this.remotePort));
        }

        public void Dispose()
        {
            this.isClosing = true;
            if (this.pinger != null) this.pinger.Dispose();
            if (this.pairListener != null) this.pairListener.Stop();
            if (this.remoteListener != null) this.remoteListener.Stop();
            List<TvLink> open;
            List<Thread> running;
            lock (this.lockState)
            {
                open = new List<TvLink>(this.links);
                running = new List<Thread>(this.threads);
            }
            foreach (var link in open) link.Dispose();
            foreach (var thread in running) thread.Join(2000);
        }

        // Reports the power state to the connected remote clients.
        public void setPower(bool on)
        {
            lock (this.lockState) this.power = on;
            this.line("power " + (on ? "on" : "off"));
            this.broadcast(this.powerReport());
        }

        // Reports the current app (a package name) to the connected remote clients.
        public void setApp(string package)
        {
            lock (this.lockState) this.app = package;
            this.line("app " + package);
            this.broadcast(this.appReport());
        }

        private void line(string text)
        {
            if (this.onLine != null) this.onLine(text);
        }

        private void startThread(ThreadStart body)
        {
            var thread = new Thread(body);
            thread.IsBackground = true;
            lock (this.lockState) this.threads.Add(thread);
            thread.Start();
        }

        private void acceptLoop(TcpListener listener, bool pairing)
        {
            while (!this.isClosing)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var link = new TvLink(client);
                lock (this.lockState) this.links.Add(link);
                // Dispose may have copied the list before this link joined it.
                if (this.isClosing) { link.Dispose(); return; }
                this.startThread(() => this.session(link, pairing));
            }
        }

        private void session(TvLink link, bool pairing)
        {
            string port = pairing ? "pairing" : "remote";
            try
            {
                if (!link.accept(this.certificate)) this.line(port + " refused | no client certificate");
                else if (pairing) this.pairSession(link);
                else this.remoteSession(link);
            }
            catch (Exception e)
            {
                if (!this.isClosing) this.line(port + " closed | " + e.Message);
            }
            finally
            {
                lock (this.lockState)
                {
                    this.links.Remove(link);
                    this.active.Remove(link);
                }
                link.Dispose();
            }
        }

        //----- Pairing port

        private void pairSession(TvLink link)
        {
            byte[] expected = null;
            byte[] frame;
            while ((frame = link.read()) != null)
            {
                var message = SOLNOTECProto.tryParse(frame);
                if (message == null) { this.line("pairing | malformed frame"); continue; }
                if (message.has(10)) link.send(TvStandIn.pairEnvelope(200).message(11, new SOLNOTECProtoWriter()));
                else if (message.has(20))
                {
                    var encoding = new SOLNOTECProtoWriter().integer(1, 3).integer(2, 6);
                    link.send(TvStandIn.pairEnvelope(200).message(20, new SOLNOTECProtoWriter().message(1, encoding).integer(3, 1)));
                }
                else if (message.has(30))
                {
                    // The code is shown before the answer, so it is there when the client moves on.
                    byte[] nonce = RandomNumberGenerator.GetBytes(2);
                    expected = this.secret(link, nonce);
                    this._code = expected[0].ToString("X2") + nonce[0].ToString("X2") + nonce[1].ToString("X2");
                    this.line("code " + this._code);
                    link.send(TvStandIn.pairEnvelope(200).message(31, new SOLNOTECProtoWriter()));
                }
                else if (message.has(40))
                {
                    byte[] secret = message.message(40).bytes(1);
                    if (expected != null && secret != null && secret.SequenceEqual(expected))
                    {
                        lock (this.lockState) this.paired.Add(TvStandIn.keyOf(link));
                        link.send(TvStandIn.pairEnvelope(200).message(41, new SOLNOTECProtoWriter()));
                        this.line("paired");
                    }
                    else
                    {
                        link.send(TvStandIn.pairEnvelope(400));
                        this.line("pairing | wrong secret");
                    }
                }
                else
                {
                    link.send(TvStandIn.pairEnvelope(400));
                    this.line("pairing | unexpected " + message);
                }
            }
        }

        // SHA-256 of the client modulus and exponent, the TV's, and the nonce.
        private byte[] secret(TvLink link, byte[] nonce)
        {
            var client = SOLNOTECPem.rsaPublicKey(link.remoteCertificate);
            var tv = SOLNOTECPem.rsaPublicKey(this.certificate);
            var data = new List<byte>();
            data.AddRange(TvStandIn.unsigned(client.Modulus));
            data.AddRange(TvStandIn.unsigned(client.Exponent));
            data.AddRange(TvStandIn.unsigned(tv.Modulus));
            data.AddRange(TvStandIn.unsigned(tv.Exponent));
            data.AddRange(nonce);
            return SHA256.HashData(data.ToArray());
        }

        private static byte[] unsigned(byte[] value)
        {
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0) ++start;
            return value.Skip(start).ToArray();
        }

        private static SOLNOTECProtoWriter pairEnvelope(int status)
        {
            return new SOLNOTECProtoWriter().integer(1, 2).integer(2, status);
        }

        private static string keyOf(TvLink link)
        {
            return Convert.ToBase64String(link.remoteCertificate.GetPublicKey());
        }

        //----- Remote port

        private void remoteSession(TvLink link)
        {
            bool known;
            lock (this.lockState) known = this.paired.Contains(TvStandIn.keyOf(link));
            if (!known) { this.line("remote refused | certificate not paired"); return; }
            this.line("remote connected");
            var info = new SOLNOTECProtoWriter().text(1, TvStandIn.cModel).text(2, TvStandIn.cVendor).text(6, TvStandIn.cVersion);
            link.send(new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().integer(1, TvStandIn.cFeatures).message(2, info)));
            byte[] frame;
            while ((frame = link.read()) != null)
            {
                // Incoming keys and app links are only printed. Unlike a real TV, nothing changes
                // in response, so power and app move only through setPower and setApp.
                var message = SOLNOTECProto.tryParse(frame);
                if (message == null) { this.line("remote | malformed frame"); continue; }
                // The client's configure reply is answered with set-active; its set-active reply
                // makes the link active, and the current state follows.
                if (message.has(1)) link.send(new SOLNOTECProtoWriter().message(2, new SOLNOTECProtoWriter().integer(1, TvStandIn.cFeatures)));
                else if (message.has(2))
                {
                    lock (this.lockState) this.active.Add(link);
                    link.send(this.powerReport());
                    link.send(this.appReport());
                    // The volume report always carries the fixed constants, whatever keys arrived
                    // before, whereas a real TV reports its actual level.
                    var volume = new SOLNOTECProtoWriter().integer(6, TvStandIn.cVolumeMax).integer(7, TvStandIn.cVolume).integer(8, 0);
                    link.send(new SOLNOTECProtoWriter().message(50, volume));
                }
                else if (message.has(9)) this.line("pong " + message.message(9).integer(1));
                else if (message.has(10)) this.line(string.Format("key {0} {1}", message.message(10).integer(1), message.message(10).integer(2)));
                else if (message.has(90)) this.line("launch " + message.message(90).text(1));
                else this.line("remote | " + message);
            }
            this.line("remote disconnected");
        }

        private SOLNOTECProtoWriter powerReport()
        {
            lock (this.lockState) return new SOLNOTECProtoWriter().message(40, new SOLNOTECProtoWriter().integer(1, this.power ? 1 : 0));
        }

        private SOLNOTECProtoWriter appReport()
        {
            lock (this.lockState) return new SOLNOTECProtoWriter().message(20, new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().text(12, this.app)));
        }

        private void ping()
        {
            int n = Interlocked.Increment(ref this.pings);
            this.broadcast(new SOLNOTECProtoWriter().message(8, new SOLNOTECProtoWriter().integer(1, n)));
        }

        private void broadcast(SOLNOTECProtoWriter message)
        {
            List<TvLink> targets;
            lock (this.lockState) targets = new List<TvLink>(this.active);
            foreach (var link in targets) link.send(message);
        }
    }
}
