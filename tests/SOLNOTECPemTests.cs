/*
 * Checks SOLNOTECPem and SOLNOTECTcp together. Self-signed PEM pairs become X509Certificate2
 * identities used on both ends of a loopback TLS link that requires a client certificate. RSA key
 * parsing is compared with the platform's own RSA import and export. autoReconnect is run against
 * a port that was just closed. Each test opens its own listener on a free loopback port.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SOLNOTECPemTests
    {
        private static X509Certificate2 identity(string name)
        {
            string certPem, keyPem;
            Assert.True(SOLNOTECPem.selfSigned(name, out certPem, out keyPem, 1));
            return SOLNOTECPem.certificate(certPem, keyPem);
        }

        private static byte[][] parts(RSAParameters k)
        {
            // All eight RSA components go in one array, so a single Assert.Equal compares every
            // component byte for byte.
            return new[] { k.Modulus, k.Exponent, k.D, k.P, k.Q, k.DP, k.DQ, k.InverseQ };
        }

        // Job 11: selfSigned + certificate give a client certificate that a TLS server accepts.
        [Fact]
        public async Task selfSignedCertificateLinksOverTlsAndHeartbeatDrops()
        {
            X509Certificate2 client = identity("client"), server = identity("server");
            Assert.True(client.HasPrivateKey);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string seen = null;
            // The server accepts one client, trusts any certificate, requires a client certificate
            // without a revocation check, records its hash, and echoes the first read of at least
            // 4 bytes. It then blocks in ReadByte until the client goes away.
            Task echo = Task.Run(() =>
            {
                using (TcpClient peer = listener.AcceptTcpClient())
                using (var ssl = new SslStream(peer.GetStream(), false, (s, c, ch, e) => true))
                {
                    ssl.AuthenticateAsServer(server, true, false);
                    seen = ssl.RemoteCertificate.GetCertHashString();
                    var buffer = new byte[64];
                    ssl.Write(buffer, 0, ssl.ReadAtLeast(buffer, 4));
                    try { ssl.ReadByte(); } catch (Exception) { }
                }
            });
            var rx = new BlockingCollection<string>();
            // Interval and timeout are 1 each, so about two seconds without traffic raise the
            // heartbeat and then the disconnect.
            var tcp = new SOLNOTECTcp { useTls = true, tlsCertificate = client, heartbeatInterval = 1, heartbeatTimeout = 1 };
            tcp.onRx = b => rx.Add(Encoding.ASCII.GetString(b));
            tcp.onHeartbeat = () => rx.Add("heartbeat");
            tcp.onDisconnected = () => rx.Add("disconnected");
            try
            {
                Assert.True(tcp.Link("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, true));
                Assert.True(tcp.TxSend(Encoding.ASCII.GetBytes("ping")));
                string got;
                Assert.True(rx.TryTake(out got, 10000));
                Assert.Equal("ping", got);
                // seen is set before the echo is written, so once the echo has arrived here it is
                // already filled in.
                Assert.Equal(client.GetCertHashString(), seen);
                Assert.Equal(server.GetCertHashString(), tcp.tlsRemoteCertificate.GetCertHashString());
                // Silence for interval + timeout seconds raises onHeartbeat and drops the link.
                Assert.True(rx.TryTake(out got, 10000));
                Assert.Equal("heartbeat", got);
                Assert.True(rx.TryTake(out got, 10000));
                Assert.Equal("disconnected", got);
                Assert.False(tcp.isConnected);
                // The server task ends when the dropped link ends its ReadByte; the wait is capped
                // at ten seconds.
                await echo.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                tcp.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void rsaKeyReadsPkcs1AndPkcs8AndRejectsBadInput()
        {
            string certPem, keyPem;
            Assert.True(SOLNOTECPem.selfSigned("key", out certPem, out keyPem, 1));
            // keyPem is a PKCS#1 block, since the relabel below turns "RSA PRIVATE KEY" into
            // "PRIVATE KEY".
            RSAParameters pkcs1 = SOLNOTECPem.rsaKey(keyPem);
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(pkcs1);
                // Importing the parsed parameters and exporting them again must return every
                // component unchanged.
                Assert.Equal(parts(rsa.ExportParameters(true)), parts(pkcs1));
                // A PKCS#8 export of the same key must parse to the same parameters as the PKCS#1
                // block.
                Assert.Equal(parts(pkcs1), parts(SOLNOTECPem.rsaKey(rsa.ExportPkcs8PrivateKeyPem())));

                RSAParameters pub = SOLNOTECPem.rsaPublicKey(X509Certificate2.CreateFromPem(certPem));
                Assert.Equal(pkcs1.Modulus, pub.Modulus);
                Assert.Equal(pkcs1.Exponent, pub.Exponent);

                // Truncated DER, a wrong tag (PKCS#1 read as PKCS#8) and a missing block throw.
                string cut = new string(PemEncoding.Write("PRIVATE KEY", rsa.ExportPkcs8PrivateKey().AsSpan(0, 100)));
                Assert.Throws<FormatException>(() => SOLNOTECPem.rsaKey(cut));
                Assert.Throws<FormatException>(() => SOLNOTECPem.rsaKey(keyPem.Replace("RSA PRIVATE KEY", "PRIVATE KEY")));
                // The certificate PEM has no PRIVATE KEY block.
                Assert.Throws<FormatException>(() => SOLNOTECPem.der(certPem, "PRIVATE KEY"));
            }
        }

        [Fact]
        public void autoReconnectRetriesAClosedPortUntilUnLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is taken from a listener that is then stopped, so connecting to it is
            // refused.
            listener.Stop();
            int failures = 0;
            var tcp = new SOLNOTECTcp { autoReconnect = true };
            tcp.onInvalidAddress = e => Interlocked.Increment(ref failures);
            // A connect would add 1000 and push the count far outside the range checked below.
            tcp.onConnected = () => Interlocked.Add(ref failures, 1000);
            try
            {
                // The first attempt fails straight away; the retries that follow happen in the
                // background.
                Assert.False(tcp.Link("127.0.0.1", port, true));
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                while (Volatile.Read(ref failures) < 2 && DateTime.UtcNow < deadline) Thread.Sleep(50);
                tcp.UnLink();
                int count = Volatile.Read(ref failures);
                // Either 2 or 3 is accepted, because one more retry can land before UnLink takes
                // effect.
                Assert.InRange(count, 2, 3);
                Thread.Sleep(2500);
                // After 2.5 more seconds the count must be unchanged, which shows UnLink stopped
                // the retries.
                Assert.Equal(count, Volatile.Read(ref failures));
                Assert.False(tcp.isConnected);
            }
            finally
            {
                tcp.Dispose();
            }
        }
    }
}
