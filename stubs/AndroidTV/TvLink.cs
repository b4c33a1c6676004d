// Stand-in for an Android TV: one accepted TLS connection of the TV. Not the TV's code.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SOLNOTEC.Support;

namespace AndroidTVStandIn
{
    /// <summary>
    /// Server side of one connection: TLS with a required client certificate (any is accepted),
    /// frames of a varint length and a protobuf payload.
    /// </summary>
    internal class TvLink : IDisposable
    {
        private readonly TcpClient client;
        private readonly object lockTx = new object();
        private SslStream stream;

        public TvLink(TcpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The client's certificate after accept; null when it sent none.
        /// </summary>
        public X509Certificate remoteCertificate { get { return this.stream == null ? null : this.stream.RemoteCertificate; } }

        // The TLS handshake as server. True when the client presented a certificate.
        public bool accept(X509Certificate2 certificate)
        {
            this.stream = new SslStream(this.client.GetStream(), false);
            var options = new SslServerAuthenticationOptions();
            options.ServerCertificate = certificate;
            options.ClientCertificateRequired = true;
            options.RemoteCertificateValidationCallback = (sender, cert, chain, errors) => true;
            this.stream.AuthenticateAsServer(options);
            return this.stream.RemoteCertificate != null;
        }

        // The next frame's payload; null at the end of the stream or on a malformed length.
        public byte[] read()
        {
            ulong size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = this.stream.ReadByte();
                if (b < 0 || shift > 28) return null;
                size |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            if (size > 65536) return null;
            var payload = new byte[size];
            this.stream.ReadExactly(payload, 0, payload.Length);
            return payload;
        }

        // Sends one framed message; false when the connection is gone.
        public bool send(SOLNOTECProtoWriter message)
        {
            byte[] payload = message.toArray();
            var frame = new MemoryStream();
            SOLNOTECProto.writeVarint(frame, (ulong)payload.Length);
            frame.Write(payload, 0, payload.Length);
            try
            {
                lock (this.lockTx)
                {
                    this.stream.Write(frame.ToArray());
                    this.stream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (this.stream != null) this.stream.Dispose();
            this.client.Dispose();
        }
    }
}
