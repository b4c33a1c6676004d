/*
 * Wraps one IPv4 UDP socket per local address for SOLNOTECMdns. bind creates and configures the
 * socket and returns null on failure, send transmits a query, and rx receives datagrams and passes
 * each one to the owner's parseReply. All three share the socket, the local address, the owner and
 * the alive flag. Every failure is reported through the owner's onConsole and is never thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
    public partial class SOLNOTECMdns
    {
        private sealed partial class BrowseSocket
        {
            /// <summary>
            /// A UDP socket bound to local on an ephemeral port, sending multicast out of that
            /// address; null on failure, reported through owner's console.
            /// </summary>
            public static BrowseSocket bind(IPAddress local, SOLNOTECMdns owner)
            {
                Socket s = null;
                try
                {
                    // An IPv4-only socket, so a non-IPv4 local address fails in the steps below
                    // and bind returns null.
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Port 0 lets the system choose a free port for this address.
                    s.Bind(new IPEndPoint(local, 0));
                    // Setting the multicast interface by the bound address makes queries leave
                    // through that address's own interface.
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    // The multicast time-to-live is set to 255, the value mDNS packets are sent
                    // with.
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                    return new BrowseSocket(s, local, owner);
                }
                catch (Exception ex)
                {
                    // A socket that was created but then failed to configure is closed here, so it
                    // is not left open.
                    if (s != null) s.Close();
                    if (owner.onConsole != null) owner.onConsole("[SOLNOTECMdns] bind " + local + " failed: " + ex.Message);
                    return null;
                }
            }

            public void send(byte[] data, IPEndPoint to)
            {
                try
                {
                    // A failed send is only reported; the caller sees no error and no retry
                    // follows.
                    this.sk.SendTo(data, to);
                }
                catch (Exception ex)
                {
                    if (this.owner.onConsole != null) this.owner.onConsole("[SOLNOTECMdns] send from " + this.localAddress + " failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Receives while alive and hands each datagram to the owner; ends quietly once the
            /// socket is closed.
            /// </summary>
            private void rx()
            {
                // 65536 bytes fits any UDP datagram. The buffer is reused, so each reply is copied
                // out at its exact length before it is handed on.
                byte[] buffer = new byte[65536];
                while (this.alive)
                {
                    try
                    {
                        // Any address is a placeholder that ReceiveFrom overwrites with the
                        // sender.
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n = this.sk.ReceiveFrom(buffer, ref from);
                        byte[] data = new byte[n];
                        Buffer.BlockCopy(buffer, 0, data, 0, n);
                        this.owner.parseReply((IPEndPoint)from, data);
                    }
                    catch (Exception ex)
                    {
                        // Closing the socket makes ReceiveFrom throw. When alive is already false,
                        // that exception is the normal way out and nothing is printed.
                        if (this.alive && this.owner.onConsole != null) this.owner.onConsole("[SOLNOTECMdns] rx on " + this.localAddress + " ended: " + ex.Message);
                        return;
                    }
                }
            }
        }
    }
}
