/*
 * Maintains a TLS remote-control session with one Android TV and runs the separate pairing
 * exchange that gets the TV to accept the client certificate. setCertificate must stage a
 * certificate before Link or startPairing, because both links present it. The control link passes
 * received bytes through deframe into processFrame. processFrame answers the TV's setup frames,
 * copies device info, app, power and volume into this object and the AndroidTVPlayer, and switches
 * the player's availability. Pairing is a blocking request-and-answer sequence: startPairing and
 * finishPairing hold lockTx, and each pairTransaction waits on lockPair until pairOnRx stores an
 * answer, the link drops, pairing is cancelled or the time runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    // Android TV remote client. Keep one per television.
    public class SOLNOTECAndroidTV : IDisposable
    {
        /// <summary>
        /// Default control port; Link and doLink fall back to it when given zero or a negative
        /// port.
        /// </summary>
        public const int cPort = 6466;
        /// <summary>
        /// Default pairing port; startPairing falls back to it when given zero or a negative port.
        /// </summary>
        public const int cPairPort = 6467;
        public const string cService = "_androidtvremote2._tcp";
        /// <summary>
        /// Common name of the self-signed certificate, also sent as field 1 of the pairing request.
        /// </summary>
        public const string cCommonName = "SOLNOTEC Crestron Home";
        /// <summary>
        /// When set, logs every received byte count and frame, plus the transmit trace lines that
        /// are otherwise skipped for protocol replies.
        /// </summary>
        private bool _traceRx = false;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidAddress;
        public Action onNotPaired;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action<string> onApp;

        // Device

        private AndroidTVPlayer _player;
        /// <summary>
        /// Entity passed to onAdd and onUpdate; its isAvailable turns true only when a field-2
        /// frame arrives on the control link.
        /// </summary>
        public AndroidTVPlayer player { get { return _player; } private set { _player = value; } }
        /// <summary>
        /// Reassigns the console sink on this object, the player and any existing links; links
        /// created later copy onConsole when they are built.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            this.onConsole = console;
            this.player.onConsole = console;
            if (tcp != null) tcp.onConsole = console;
            if (pairTcp != null) pairTcp.onConsole = console;
        }

        // Control

        private bool _enabled = true;
        /// <summary>
        /// When false, key and launch send nothing, but the replies processFrame and onConfigure
        /// send with always set still go out.
        /// </summary>
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool traceRx { get { return _traceRx; } set { _traceRx = value; } }

        private string _model = string.Empty;
        public string model { get { return _model; } private set { _model = value; } }

        private string _vendor = string.Empty;
        public string vendor { get { return _vendor; } private set { _vendor = value; } }

        private string _version = string.Empty;
        public string version { get { return _version; } private set { _version = value; } }

        private string _currentApp = string.Empty;
        public string currentApp { get { return _currentApp; } private set { _currentApp = value; } }

        // Mirror (set from the TV's volume report)

        private int _volume = 0;
        /// <summary>
        /// Volume, volumeMax and muted are raw values from field 50 of a received frame, with no
        /// scaling.
        /// </summary>
        public int volume { get { return _volume; } private set { _volume = value; } }

        private int _volumeMax = 0;
        public int volumeMax { get { return _volumeMax; } private set { _volumeMax = value; } }

        private bool _muted = false;
        public bool muted { get { return _muted; } private set { _muted = value; } }

        // Pair state

        private bool _paired = false;
        /// <summary>
        /// Set true by a field-2 frame and false when onNotPaired is raised; finishPairing alone
        /// does not set it.
        /// </summary>
        public bool paired { get { return _paired; } private set { _paired = value; } }

        // Staged client certificate; needed for TLS

        private X509Certificate2 cert;
        /// <summary>
        /// RSA parameters of the staged certificate; finishPairing hashes its modulus and exponent.
        /// </summary>
        private RSAParameters certKey;
        public bool hasCertificate { get { return cert != null; } }

        // Links (guarded by lockTx)

        private SOLNOTECTcp tcp;       // v2 TLS connection (lockTx)
        private SOLNOTECTcp pairTcp;   // v1 transaction connection (lockTx)

        // Receive

        private readonly object lockRx = new object();
        /// <summary>
        /// Bytes from the control link that do not yet form a whole frame; guarded by lockRx.
        /// </summary>
        private readonly List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Same role as rxBuffer for the pairing link, kept apart so the two streams never mix.
        /// </summary>
        private readonly List<byte> rxPairBuffer = new List<byte>();

        // Pair response waiter (guarded by lockPair)

        private readonly object lockTx = new object();
        private readonly object lockPair = new object();
        /// <summary>
        /// Last frame parsed on the pairing link; pairTransaction clears it before sending and
        /// waits for pairOnRx to fill it.
        /// </summary>
        private SOLNOTECProto rxAnswer;

        /// <summary>
        /// Capability bits from the TV's configure frame after masking, echoed back in the
        /// configure reply and the field-2 reply.
        /// </summary>
        private int rxCapabilities;
        /// <summary>
        /// Makes the first doLink raise onAdd and every later one raise onUpdate.
        /// </summary>
        private bool isAdded = false;
        /// <summary>
        /// Whether any frame has parsed since the last connect; a disconnect before the first frame
        /// counts as a failed attempt.
        /// </summary>
        private bool isFrameReceived;
        /// <summary>
        /// Read without locks by callbacks and the pairing wait loop; once set it is never cleared.
        /// </summary>
        private volatile bool isClosing = false;
        /// <summary>
        /// Limits onNotPaired to once per run of failures; setCertificate, a successful
        /// finishPairing or a field-2 frame clears it.
        /// </summary>
        private bool isNotPairedRaised = false;
        /// <summary>
        /// Consecutive failed attempts; any parsed control frame and setCertificate reset it to
        /// zero.
        /// </summary>
        private int retryCount = 0;

        public SOLNOTECAndroidTV()
        {
            this.player = new AndroidTVPlayer(this);
        }

        /// <summary>
        /// Sets isClosing first so callbacks and a running doLink stop early, then wakes any
        /// pairTransaction waiter before disposing both links.
        /// </summary>
        public void Dispose()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.Dispose");
            this.isClosing = true;
            lock (this.lockPair) Monitor.PulseAll(this.lockPair);
            if (this.tcp != null) this.tcp.Dispose();
            if (this.pairTcp != null) this.pairTcp.Dispose();
        }

        //----- Identity

        // Self-signed client certificate plus its private key, both as PEM.
        public static bool makeCertificate(out string certificatePem, out string privateKeyPem, Action<string> console = null, Action<string, Exception> exception = null)
        {
            if (console != null) console("SOLNOTECAndroidTV.makeCertificate");
            // Static, so PEM strings can be made before any instance exists and then handed to
            // setCertificate.
            return SOLNOTECPem.selfSigned(SOLNOTECAndroidTV.cCommonName, out certificatePem, out privateKeyPem, 30, 2048, console, exception);
        }

        // Stage a PEM pair (from an input) for every connection.
        public bool setCertificate(string certificatePem, string privateKeyPem)
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.setCertificate");
            try
            {
                // A null result leaves any certificate staged earlier in place.
                var staged = SOLNOTECPem.certificate(certificatePem, privateKeyPem, this.onConsole, this.onException);
                if (staged == null) return false;
                this.certKey = SOLNOTECPem.rsaPublicKey(staged);
                this.cert = staged;
                // A new identity restarts the failure count, so onNotPaired can fire again.
                this.retryCount = 0;
                this.isNotPairedRaised = false;
                return true;
            }
            catch (Exception e)
            {
                if (this.onException != null) this.onException("SOLNOTECAndroidTV.setCertificate", e);
                return false;
            }
        }

        //----- Client

        // Stage the certificate before linking.
        public bool Link(string host, int port = SOLNOTECAndroidTV.cPort)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.Link | host {0}:{1}", host, port));
            try
            {
                // lockTx serialises this with startPairing and finishPairing, so a link attempt
                // waits while a pairing exchange runs.
                lock (this.lockTx) return this.doLink(host, port);
            }
            catch (Exception e)
            {
                if (this.onException != null) this.onException("SOLNOTECAndroidTV.Link", e);
                return false;
            }
        }

        private bool doLink(string host, int port)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.doLink | host {0}:{1}", host, port));
            if (this.isClosing) return false;

            // The old control link is disposed before the host and certificate checks, so even a
            // call that fails those checks ends the previous link.
            if (this.tcp != null) this.tcp.Dispose();
            lock (this.lockRx) this.rxBuffer.Clear();
            this.player.onException = this.onException;
            this.player.isAvailable = false;
            // onAdd or onUpdate fires before validation, so listeners see the player, marked
            // unavailable, even when linking fails.
            if (!this.isAdded) { if (this.onAdd != null) this.onAdd(this.player); }
            else { if (this.onUpdate != null) this.onUpdate(this.player); }
            this.isAdded = true;

            host = (host ?? string.Empty).Trim();
            if (host.Length == 0) return false;
            if (this.cert == null)
            {
                if (this.onError != null) this.onError("SOLNOTECAndroidTV.Link | no client certificate (setCertificate)");
                return false;
            }

            var link = new SOLNOTECTcp();
            link.onConsole = this.onConsole;
            link.onException = this.onException;
            // Address, TLS and heartbeat failures all go to onLinkFailed and count toward
            // onNotPaired.
            link.onInvalidAddress = (e) => { this.onLinkFailed(); };
            link.onTlsFailed = (e) => { this.onTlsFailed(e); };
            link.onRx = (buffer) => { this.onRx(buffer); };
            link.onConnected = () => { this.onConnected(); };
            link.onDisconnected = () => { this.onDisconnected(); };
            link.traceRx = false;
            link.useTls = true;
            link.tlsCertificate = this.cert;
            link.autoReconnect = true;
            link.heartbeatInterval = 16;
            link.heartbeatTimeout = 2;
            link.onHeartbeat = () => { this.onLinkFailed(); };
            link.enableKeepAlive();
            this.tcp = link;

            // Dispose does not take lockTx, so closing may have begun while this link was
            // being built.
            if (this.isClosing) { link.Dispose(); return false; }
            // Port zero or below falls back to cPort.
            return link.Link(host, port <= 0 ? SOLNOTECAndroidTV.cPort : port, false);
        }

        public void UnLink()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.UnLink");
            // After Dispose this does nothing; otherwise the link object stays in tcp and is only
            // unlinked.
            if (this.isClosing) return;
            lock (this.lockTx)
            {
                if (this.tcp != null) this.tcp.UnLink();
            }
            // Runs outside lockTx; it only touches player state.
            this.setAvailable(false);
        }

        public bool isConnected { get { return (this.tcp != null && this.tcp.isConnected); } }

        private void onConnected()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.onConnected");
            // A new stream must start at a length prefix, so leftover bytes from the previous
            // connection are dropped; the player stays unavailable until a field-2 frame.
            lock (this.lockRx) this.rxBuffer.Clear();
            this.isFrameReceived = false;
        }

        private void onDisconnected()
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.onDisconnected | was connected {0}", this.isFrameReceived));
            this.setAvailable(false);
            // A drop after at least one frame is only reported as unavailability; a drop before
            // any frame counts as a failed attempt.
            if (!this.isFrameReceived) this.onLinkFailed();
        }

        // TLS failed: count it as a failed attempt.
        private void onTlsFailed(Exception error)
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.onTlsFailed | " + (error != null ? error.Message : null));
            this.onLinkFailed();
        }

        // Uncertain result, or needs pairing
        private void onLinkFailed()
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.onInvalidAddress | retry {0}", this.retryCount + 1));
            this.setAvailable(false);
            ++this.retryCount;
            // Example: the first and second failures leave retryCount at 1 and 2 and return; the
            // third makes it 3, sets isNotPairedRaised and raises onNotPaired, and later failures
            // return here until that flag is cleared.
            if (this.retryCount < 3 || this.isNotPairedRaised) return;
            this.isNotPairedRaised = true;
            this.paired = false;
            if (this.onNotPaired != null) this.onNotPaired();
        }

        private void setAvailable(bool available)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.teardown | unavailable {0}", available));
            // onUpdate is raised only on a real change, so repeated failures do not flood
            // listeners.
            if (this.player.isAvailable == available) return;
            this.player.isAvailable = available;
            if (this.onUpdate != null) this.onUpdate(this.player);
        }

        //----- Receive

        // The stream is continuous
        private static List<byte[]> deframe(List<byte> buffer, byte[] data)
        {
            var frames = new List<byte[]>();
            buffer.AddRange(data);
            // Each pass reads a little-endian base-128 length (seven bits per byte, high bit set
            // on every byte but the last), then that many payload bytes. Example: prefix 0x96 0x01
            // gives 0x16 | (0x01 << 7) = 150.
            while (buffer.Count > 0)
            {
                ulong size = 0;
                int shift = 0;
                int i = 0;
                bool done = false;
                while (i < buffer.Count && i < 5)
                {
                    byte b = buffer[i++];
                    size |= (ulong)(b & 0x7F) << shift;
                    shift += 7;
                    if ((b & 0x80) == 0) { done = true; break; }
                }
                // Prefix incomplete: with fewer than five bytes buffered the loop waits for more
                // data, while five bytes without a final byte throw.
                if (!done)
                {
                    if (i >= 5) throw new InvalidDataException("SOLNOTECAndroidTV.deframe | varint too long");
                    break;
                }
                // Lengths above 65536 throw, and onRx then clears the whole buffer.
                if (size > 65536) throw new InvalidDataException(string.Format("SOLNOTECAndroidTV.deframe | frame too large {0}", size));
                // Payload not all here yet, so the prefix and the partial payload stay buffered
                // for the next call.
                if (buffer.Count < i + (int)size) break;
                frames.Add(buffer.GetRange(i, (int)size).ToArray());
                // Only whole frames are removed, so the buffer always starts at a length prefix.
                buffer.RemoveRange(0, i + (int)size);
            }
            return frames;
        }

        private void onRx(byte[] buffer)
        {
            if (this.traceRx) if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.onRx | bytes {0}", (buffer == null ? (int?)null : buffer.Length)));
            if (buffer == null || buffer.Length == 0 || this.isClosing) return;

            List<byte[]> frames;
            try
            {
                // deframe changes the shared buffer, so it runs under lockRx; the frames are
                // handled after the lock is released.
                lock (this.lockRx) frames = SOLNOTECAndroidTV.deframe(this.rxBuffer, buffer);
            }
            catch (Exception e)
            {
                if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.onRx | deframe failed " + e.Message);
                // After a bad prefix the frame boundary is lost, so everything buffered is
                // discarded.
                lock (this.lockRx) this.rxBuffer.Clear();
                return;
            }
            foreach (var received in frames) this.processFrame(received);
        }

        private void processFrame(byte[] frame)
        {
            var message = SOLNOTECProto.tryParse(frame);
            // Unparsable frames are skipped and do not count as activity.
            if (message == null) return;
            // Any parsed frame shows the TLS session works, so the failure count resets.
            this.isFrameReceived = true;
            this.retryCount = 0;
            // Frames carrying field 8 are logged only under traceRx; all others are always logged.
            if (this.traceRx || !message.has(8)) if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.processFrame | {0}", message));
            try
            {
                // Only the first field found, in this order, is handled. A field-8 frame gets its
                // field-1 integer echoed back in field 9.
                if (message.has(1)) this.onConfigure(message.message(1));
                else if (message.has(2))
                {
                    // A field-2 frame is answered with the stored capabilities and marks the
                    // session paired and usable; this is the only place the player becomes
                    // available.
                    this.txFeatures(new SOLNOTECProtoWriter().message(2, new SOLNOTECProtoWriter().integer(1, this.rxCapabilities)), true);
                    this.paired = true;
                    this.isNotPairedRaised = false;
                    this.setAvailable(true);
                }
                else if (message.has(8)) this.txFeatures(new SOLNOTECProtoWriter().message(9, new SOLNOTECProtoWriter().integer(1, message.message(8).integer(1))), true);
                else if (message.has(20)) this.commitApp(message.message(20).message(1).text(12));
                else if (message.has(40)) this.player.setDevicePower(message.message(40).flag(1));
                else if (message.has(50))
                {
                    // Field 6 is read as the maximum, 7 as the level and 8 as the mute flag.
                    SOLNOTECProto info = message.message(50);
                    this.volumeMax = info.integer(6);
                    this.volume = info.integer(7);
                    this.muted = info.flag(8);
                }
                else if (message.has(3)) if (this.onError != null) this.onError(string.Format("SOLNOTECAndroidTV.processFrame | set error {0}", message.message(3)));
            }
            catch (Exception e)
            {
                // Exceptions from any handler are reported, and later frames in the same batch are
                // still processed.
                if (this.onException != null) this.onException("SOLNOTECAndroidTV.processFrame", e);
            }
        }

        // The TV's device info and its feature capabilities.
        private void onConfigure(SOLNOTECProto receive)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.onConfigure | {0}", receive));
            SOLNOTECProto info = receive.message(2);
            this.model = info.text(1) ?? string.Empty;
            this.vendor = info.text(2) ?? string.Empty;
            this.version = info.text(6) ?? string.Empty;
            // The TV's value is ANDed with 615, and the result is echoed back both here and in the
            // field-2 reply.
            this.rxCapabilities = receive.integer(1) & 615;
            this.player.setStaticProperty(this.vendor, this.model, this.version);
            // When bit 2 is missing an error is reported, but the reply is still sent.
            if ((this.rxCapabilities & 2) == 0)
            {
                if (this.onError != null) this.onError("SOLNOTECAndroidTV.onConfigure | remote-key feature missing");
            }
            // Client description for the TV, nested as field 2 beside the capability value in the
            // reply.
            SOLNOTECProtoWriter infoOut = new SOLNOTECProtoWriter()
                .integer(3, 1)
                .text(4, "SOLNOTEC TV")
                .text(5, "SOLNOTEC")
                .text(6, "1.0.0");
            this.txFeatures(new SOLNOTECProtoWriter().message(1, new SOLNOTECProtoWriter().integer(1, this.rxCapabilities).message(2, infoOut)), true);
        }

        private void commitApp(string app)
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.commitApp | app " + app);
            // Empty names and repeats of the current app are ignored, so onApp fires only on a
            // change.
            app = app ?? string.Empty;
            if (app.Length == 0 || app == this.currentApp) return;
            this.currentApp = app;
            this.player.setPlaybackAppName(app);
            if (this.onApp != null) this.onApp(app);
        }

        //----- Transmit

        public void key(int code, SOLNOTECCommandFunction function)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.key | code {0} | function {1}", code, function));
            // Low maps to 2, High to 1 and any other function to 3; for example, High then Low
            // sends two frames with direction 1 and then 2.
            int direction = (function == SOLNOTECCommandFunction.Low) ? 2 :
                            (function == SOLNOTECCommandFunction.High) ? 1 : 3;
            this.txFeatures(new SOLNOTECProtoWriter().message(10, new SOLNOTECProtoWriter().integer(1, code).integer(2, direction)));
        }

        public void launch(string link)
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.launch | app link " + link);
            // Blank links are ignored, and others are trimmed before being sent in field 90.
            if (string.IsNullOrWhiteSpace(link)) return;
            this.txFeatures(new SOLNOTECProtoWriter().message(90, new SOLNOTECProtoWriter().text(1, link.Trim())));
        }

        private void txFeatures(SOLNOTECProtoWriter message, bool always = false)
        {
            if (this.traceRx || !always) if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.txFeatures | always {0}", always));
            // always bypasses enabled, so protocol replies go out even while control is disabled.
            if (!this.enabled && !always) { if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.txFeatures | disabled"); return; }
            var link = this.tcp;
            // Before the first Link there is no link, and the message is dropped.
            if (link == null) return;
            link.Tx(SOLNOTECAndroidTV.frame(message));
        }

        // Frame bytes: varint payload length, then payload
        private static byte[] frame(SOLNOTECProtoWriter message)
        {
            // The prefix uses the layout deframe reads back. Example: a 3-byte payload becomes
            // 0x03 followed by the three bytes, and a 300-byte payload gets the prefix 0xAC 0x02.
            byte[] payload = message.toArray();
            var stream = new MemoryStream();
            try
            {
                SOLNOTECProto.writeVarint(stream, (ulong)payload.Length);
                stream.Write(payload, 0, payload.Length);
                return stream.ToArray();
            }
            finally
            {
                stream.Dispose();
            }
        }

        //----- Pair

        // Pair v1 (blocking). Returns true once the TV should be showing a code.
        public bool startPairing(string host, string clientName = "Crestron Home", int port = SOLNOTECAndroidTV.cPairPort)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.startPairing | host {0}:{1} | client {2}", host, port, clientName));
            // lockTx is held for the whole exchange, so Link, finishPairing and another
            // startPairing wait until it completes or times out.
            lock (this.lockTx)
            {
                try
                {
                    if (this.isClosing) return false;
                    // Any earlier pairing link is dropped, and its leftover bytes are cleared
                    // under lockRx.
                    if (this.pairTcp != null) this.pairTcp.Dispose();
                    lock (this.lockRx) this.rxPairBuffer.Clear();
                    if (this.cert == null)
                    {
                        if (this.onError != null) this.onError("SOLNOTECAndroidTV.startPairing | no client certificate (setCertificate)");
                        return false;
                    }

                    var link = new SOLNOTECTcp();
                    link.onConsole = this.onConsole;
                    link.onException = this.onException;
                    link.onRx = (buffer) => { this.pairOnRx(buffer); };
                    link.traceRx = false;
                    link.useTls = true;
                    link.tlsCertificate = this.cert;
                    link.autoReconnect = false;
                    // A close wakes pairTransaction so it stops waiting instead of running to its
                    // timeout.
                    link.onDisconnected = () => { if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.startPairing | closed early"); lock (this.lockPair) Monitor.PulseAll(this.lockPair); };
                    this.pairTcp = link;

                    // cancelPairing disposes the link just stored and wakes any waiter.
                    if (this.isClosing) { this.cancelPairing(); return false;  }
                    // Unlike the control link, this one does not reconnect automatically; a failed
                    // connect ends pairing at once.
                    if (!link.Link((host ?? string.Empty).Trim(), port <= 0 ? SOLNOTECAndroidTV.cPairPort : port, true))
                    {
                        if (this.onError != null) this.onError(string.Format("SOLNOTECAndroidTV.startPairing | connect failed {0}:{1}", host, port));
                        return false;
                    }

                    // Each step sends the envelope plus one request field and needs a given field
                    // in the answer: 10 expects 11, 20 expects 20, 30 expects 31.
                    var pairingRequest = new SOLNOTECProtoWriter().text(1, SOLNOTECAndroidTV.cCommonName).text(2, clientName ?? "SOLNOTEC");
                    if (this.pairTransaction(SOLNOTECAndroidTV.pairEnvelope().message(10, pairingRequest), 11) == null) return false;

                    // Options
                    var enc = new SOLNOTECProtoWriter().integer(1, 3).integer(2, 6);
                    // The same enc sub-message (field 1 = 3, field 2 = 6) goes into both the
                    // options step and the config step.
                    var optionsOut = new SOLNOTECProtoWriter().message(1, enc).integer(3, 1);
                    if (this.pairTransaction(SOLNOTECAndroidTV.pairEnvelope().message(20, optionsOut), 20) == null) return false;

                    // Config
                    var configOut = new SOLNOTECProtoWriter().message(1, enc).integer(2, 1);
                    if (this.pairTransaction(SOLNOTECAndroidTV.pairEnvelope().message(30, configOut), 31) == null) return false;

                    if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.startPairing | configured; TV should be showing a code");
                    return true;
                }
                catch (PairingAbortedException) { this.cancelPairing(); return false; }
                catch (Exception e)
                {
                    // Any other failure returns false; the pairing link stays in pairTcp until the
                    // next startPairing or cancelPairing.
                    if (this.onException != null) this.onException("SOLNOTECAndroidTV.startPairing", e);
                    return false;
                }
            }
        }

        // Complete pair with the on-screen code. Returns true/false, null on socket error.
        // Call after startPairing.
        public Nullable<bool> finishPairing(string code)
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.finishPairing | code " + code);
            lock (this.lockTx)
            {
                try
                {
                    // Needs the pairing link from startPairing still connected, with the TV's
                    // certificate from its TLS handshake, because that key enters the hash.
                    var link = this.pairTcp;
                    if (link == null || !link.isConnected || link.tlsRemoteCertificate == null)
                    {
                        if (this.onError != null) this.onError("SOLNOTECAndroidTV.finishPairing | TV not connected (enter/cancel first)");
                        return null;
                    }
                    // Example: " a1b2c3 " becomes "A1B2C3", which passes the length and hex
                    // checks.
                    code = (code ?? string.Empty).Trim().ToUpperInvariant();
                    if (code.Length != 6 || !SOLNOTECAndroidTV.hex(code))
                    {
                        if (this.onError != null) this.onError("SOLNOTECAndroidTV.finishPairing | bad code '" + code + "' (want 6 hex digits)");
                        return false;
                    }

                    // validation hash
                    var tvKey = SOLNOTECPem.rsaPublicKey(link.tlsRemoteCertificate);
                    byte[] hash;
                    using (var sha = SHA256.Create())
                    {
                        var data = new List<byte>();
                        data.AddRange(SOLNOTECAndroidTV.trimLeadingZeros(this.certKey.Modulus));
                        data.AddRange(SOLNOTECAndroidTV.trimLeadingZeros(this.certKey.Exponent));
                        data.AddRange(SOLNOTECAndroidTV.trimLeadingZeros(tvKey.Modulus));
                        data.AddRange(SOLNOTECAndroidTV.trimLeadingZeros(tvKey.Exponent));
                        // For "A1B2C3" this appends 0xB2 and 0xC3.
                        data.AddRange(SOLNOTECAndroidTV.hexBytes(code.Substring(2)));
                        hash = sha.ComputeHash(data.ToArray());
                    }
                    // The first two code characters must equal the first hash byte: for "A1B2C3",
                    // hash[0] must be 0xA1. A mismatch returns false and keeps the pairing link
                    // open for another try.
                    if (hash[0] != Convert.ToByte(code.Substring(0, 2), 16))
                    {
                        if (this.onError != null) this.onError("SOLNOTECAndroidTV.finishPairing | bad code '" + code + "' doesn't match; try again");
                        return false;
                    }

                    // Send Secret, then close
                    var response = this.pairTransaction(SOLNOTECAndroidTV.pairEnvelope().message(40, new SOLNOTECProtoWriter().bytes(1, hash)), 41);
                    // The pairing link is closed whatever the answer, so after a failed secret a
                    // new startPairing is needed.
                    this.pairTcp = null;
                    link.Dispose();
                    // null, rather than false, means the exchange itself failed.
                    if (response == null) return null;

                    // Reset the retry state.
                    this.retryCount = 0;
                    this.isNotPairedRaised = false;
                    if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.finishPairing | paired");
                    // paired itself stays false until the control link receives a field-2 frame.
                    return true;
                }
                catch (PairingAbortedException) { this.cancelPairing(); return false; }
                catch (Exception e)
                {
                    if (this.onException != null) this.onException("SOLNOTECAndroidTV.finishPairing", e);
                    return null;
                }
            }
        }

        // Drop a pair pending-link before closing.
        public void cancelPairing()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.cancelPairing");
            // Does not take lockTx, so it can run while a pairing call waits in another
            // thread. Clearing pairTcp plus the pulse ends that wait.
            var link = this.pairTcp;
            // pairTcp is cleared before disposal so that the wait loop in pairTransaction sees the
            // mismatch. startPairing and finishPairing also call this after a 402 answer.
            this.pairTcp = null;
            if (link != null) link.Dispose();
            lock (this.lockPair) Monitor.PulseAll(this.lockPair);
        }

        /// <summary>
        /// True only while a pairing link exists and reports connected; finishPairing checks the
        /// same, plus the TV certificate.
        /// </summary>
        public bool isPairing { get { var link = this.pairTcp; return (link != null && link.isConnected); } }

        private static SOLNOTECProtoWriter pairEnvelope()
        {
            // Every pairing request starts with field 1 = 2 and field 2 = 200, and pairTransaction
            // requires 200 in field 2 of each answer.
            return new SOLNOTECProtoWriter().integer(1, 2).integer(2, 200);
        }

        // Send a framed request and block until a frame carrying response arrives, to a timeout.
        private SOLNOTECProto pairTransaction(SOLNOTECProtoWriter request, int response)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.pairTransaction | response {0}", response));
            // The link is captured once; if cancelPairing or another startPairing replaces
            // pairTcp, the wait loop sees the mismatch and stops.
            var link = this.pairTcp;
            if (link == null) return null;
            SOLNOTECProto answer;
            lock (this.lockPair)
            {
                // Clearing under lockPair before the send, and holding that lock until
                // Monitor.Wait releases it, means an answer pairOnRx delivers right after the send
                // cannot be missed or mixed up with an older one.
                this.rxAnswer = null;
                answer = null;
                if (link.TxSend(SOLNOTECAndroidTV.frame(request)))
                {
                    // Waits at most 10000 ms in total; the remaining time is recomputed after each
                    // wake-up, because pulses also come from closes and cancels.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(10000);
                    while (this.rxAnswer == null && !this.isClosing && this.pairTcp == link && link.isConnected)
                    {
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0) break;
                        Monitor.Wait(this.lockPair, remaining);
                    }
                    answer = this.rxAnswer;
                }
            }
            if (answer == null)
            {
                if (this.onError != null) this.onError("SOLNOTECAndroidTV.pairTransaction | no response");
                return null;
            }
            // Example: field 2 = 200 plus the expected field returns the answer; 402 throws
            // PairingAbortedException, which the callers turn into cancelPairing and false; any
            // other value returns null.
            int result = answer.integer(2);
            if (result == 402)
            {
                if (this.onError != null) this.onError("SOLNOTECAndroidTV.pairTransaction | TV already in pairing");
                throw new PairingAbortedException();
            }
            if (result != 200 || !answer.has(response))
            {
                if (this.onError != null) this.onError(string.Format("SOLNOTECAndroidTV.pairTransaction | result {0} | {1}", result, answer));
                return null;
            }
            return answer;
        }

        private void pairOnRx(byte[] buffer)
        {
            if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.pairOnRx | bytes {0}", (buffer == null ? (int?)null : buffer.Length)));
            if (buffer == null || buffer.Length == 0 || this.isClosing) return;
            List<byte[]> frames;
            try
            {
                lock (this.lockRx) frames = SOLNOTECAndroidTV.deframe(this.rxPairBuffer, buffer);
            }
            catch (Exception e)
            {
                if (this.onConsole != null) this.onConsole("SOLNOTECAndroidTV.pairOnRx | deframe failed " + e.Message);
                lock (this.lockRx) this.rxPairBuffer.Clear();
                return;
            }
            foreach (var received in frames)
            {
                var message = SOLNOTECProto.tryParse(received);
                if (this.onConsole != null) this.onConsole(string.Format("SOLNOTECAndroidTV.pairOnRx | {0}", message));
                // Each parsed frame overwrites rxAnswer, so when several arrive in one buffer the
                // waiter sees the last one.
                if (message == null) continue;
                lock (this.lockPair)
                {
                    this.rxAnswer = message;
                    Monitor.PulseAll(this.lockPair);
                }
            }
        }

        private static bool hex(string value)
        {
            // An empty string returns true; finishPairing checks the length first.
            foreach (char chr in value) if (!Uri.IsHexDigit(chr)) return false;
            return true;
        }

        private static byte[] hexBytes(string value)
        {
            var bytes = new byte[value.Length / 2];
            // Reads two characters per byte; an odd last character is left out.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            return bytes;
        }

        // SHA term: the bytes past leading zeroes (at least one byte kept).
        private static byte[] trimLeadingZeros(byte[] value)
        {
            // Example: {0x00, 0xC1, 0x05} becomes {0xC1, 0x05}, while {0x00} stays {0x00} because
            // the last byte is always kept.
            int start = 0;
            while (start < value.Length - 1 && value[start] == 0) ++start; //to drop sign-padding zeroes
            var result = new byte[value.Length - start];
            Buffer.BlockCopy(value, start, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Thrown by pairTransaction on result 402 and caught only in startPairing and
        /// finishPairing.
        /// </summary>
        private class PairingAbortedException : Exception { }
    }
}
