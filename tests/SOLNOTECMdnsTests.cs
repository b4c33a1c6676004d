/*
 * Tests SOLNOTECMdns.Browse against a UDP responder running in the test process on loopback, by
 * pointing groupAddress and groupPort at it. Small helpers build DNS wire-format messages byte by
 * byte. Name writes length-prefixed labels, Rr writes one resource record, Msg adds a header in
 * front of the answers, and Srv and Txt write record data. Each Responder answers every PTR query
 * with the same fixed datagrams. Browse turns the results into sorted Show strings so they compare
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SOLNOTECMdnsTests
    {
        private const string Svc = "_androidtvremote2._tcp.local";

        /// <summary>
        /// Test responder on 127.0.0.1 (address reuse, free port): answers each PTR query, to its
        /// sender, with the given datagrams.
        /// </summary>
        private sealed class Responder : IDisposable
        {
            private readonly Socket sk = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            private readonly Thread t;

            public Responder(params byte[][] replies)
            {
                // ReuseAddress is set before Bind, and port 0 lets the system pick a free port,
                // which Port reports afterwards.
                sk.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                sk.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                t = new Thread(() =>
                {
                    byte[] b = new byte[9000];
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        while (true)
                        {
                            // ReceiveFrom blocks until Dispose closes the socket; the
                            // SocketException or ObjectDisposedException that follows ends the
                            // thread.
                            int n = sk.ReceiveFrom(b, ref from);
                            // A query (QR clear) with one question, of type PTR.
                            if (n > 16 && (b[2] & 0x80) == 0 && b[5] == 1 && b[n - 3] == 12) foreach (byte[] r in replies) sk.SendTo(r, from);
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true };
                t.Start();
            }

            public int Port { get { return ((IPEndPoint)sk.LocalEndPoint).Port; } }

            /// <summary>
            /// Closing the socket releases the blocked receive, and Join waits at most one second
            /// for the thread.
            /// </summary>
            public void Dispose() { sk.Close(); t.Join(1000); }
        }

        private static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        private static byte[] B(params int[] v) { return v.Select(x => (byte)x).ToArray(); }

        private static byte[] Name(string n)
        {
            // "lr.local" becomes 02 'l' 'r' 05 'l' 'o' 'c' 'a' 'l' 00; each length is a UTF-8 byte
            // count, so "Living Room" is one 11-byte label, space included.
            return Cat(n.Split('.').Select(l => Cat(B(Encoding.UTF8.GetByteCount(l)), Encoding.UTF8.GetBytes(l))).Concat(new[] { B(0) }).ToArray());
        }

        /// <summary>
        /// A DNS message with no questions and the records as answers; answer sets QR.
        /// </summary>
        private static byte[] Msg(bool answer, params byte[][] rr)
        {
            // The 12-byte header has ID 0, flags 0x84 (QR and AA) or 0, no questions, rr.Length
            // answers in the low byte only, and no authority or additional records.
            return Cat(B(0, 0, answer ? 0x84 : 0, 0, 0, 0, 0, rr.Length, 0, 0, 0, 0), Cat(rr));
        }

        private static byte[] Rr(byte[] name, int type, byte[] rdata, int rdlength = -1)
        {
            int len = rdlength < 0 ? rdata.Length : rdlength;
            // The type is written in one low byte, class 1, TTL 120, and RDLENGTH big-endian;
            // passing rdlength lets RDLENGTH claim more data than rdata holds.
            return Cat(name, B(0, type, 0, 1, 0, 0, 0, 120, len >> 8, len & 0xFF), rdata);
        }

        /// <summary>
        /// Priority and weight are zero and the port is big-endian, so 6466 is written as 0x19
        /// 0x42.
        /// </summary>
        private static byte[] Srv(int port, byte[] target) { return Cat(B(0, 0, 0, 0, port >> 8, port & 0xFF), target); }

        /// <summary>
        /// One TXT string whose length is a character count, which matches the byte count only for
        /// ASCII entries.
        /// </summary>
        private static byte[] Txt(string entry) { return Cat(B(entry.Length), Encoding.UTF8.GetBytes(entry)); }

        private static string Show(SOLNOTECMdnsService s)
        {
            // Fields are joined with "|" and TXT pairs as key=value joined with ","; a missing
            // host or TXT leaves an empty field, as in the Den line.
            return string.Join("|", s.Name, s.Address, s.Port, s.Host, string.Join(",", s.Txt.Select(kv => kv.Key + "=" + kv.Value)));
        }

        private static List<string> Browse(Responder r, List<string> found)
        {
            SOLNOTECMdns m = new SOLNOTECMdns { groupAddress = "127.0.0.1", groupPort = r.Port };
            // onFound records names separately from the returned list, so the test can check that
            // each instance is reported once.
            m.onFound = s => { lock (found) found.Add(s.Name); };
            return m.Browse("_androidtvremote2._tcp", 1).Select(Show).OrderBy(x => x).ToList();
        }

        [Fact]
        public void browseFindsEachInstanceOnceWithItsRecords()
        {
            string lr = "Living Room." + Svc, bed = "Bedroom." + Svc;
            byte[] first = Msg(true,
                Rr(Name(Svc), 12, Name(lr)),
                Rr(Name(lr), 33, Srv(6466, Name("lr.local"))),
                Rr(Name(lr), 16, Txt("bt=AA:BB")),
                Rr(Name("lr.local"), 1, B(10, 0, 0, 5)),
                Rr(Name(Svc), 12, Name(bed)),
                Rr(Name(bed), 16, Txt("bt=CC")));
            // Bedroom's SRV and A come in a second datagram.
            byte[] second = Msg(true,
                Rr(Name(bed), 33, Srv(6467, Name("bed.local"))),
                Rr(Name("bed.local"), 1, B(10, 0, 0, 6)));
            List<string> found = new List<string>();
            using (Responder r = new Responder(first, second))
            {
                // Bedroom's PTR and TXT come from the first datagram and its SRV and A from the
                // second, and each instance still shows up once.
                Assert.Equal(new[] { "Bedroom|10.0.0.6|6467|bed.local|bt=CC", "Living Room|10.0.0.5|6466|lr.local|bt=AA:BB" }, Browse(r, found));
            }
            Assert.Equal(new[] { "Bedroom", "Living Room" }, found.OrderBy(x => x));
        }

        [Fact]
        public void browseParsesCompressionAndSkipsQueriesAndTruncatedRecords()
        {
            // Compressed: the PTR target, SRV owner, SRV target and A owner all use pointers.
            int svcAt = 12, localAt = svcAt + 1 + 17 + 1 + 4;
            // The service name takes 30 bytes, and the record's fixed fields take 10, so kitchenAt
            // = 12 + 30 + 10 = 52, where the PTR data "Kitchen" begins.
            int kitchenAt = svcAt + Name(Svc).Length + 10;
            // Then come 10 bytes of PTR data, a 2-byte SRV owner pointer, 10 fixed bytes and 6
            // bytes of SRV header, so tvAt = 80, the "tv" target label.
            int tvAt = kitchenAt + 10 + 2 + 10 + 6;
            byte[] compressed = Msg(true,
                Rr(Name(Svc), 12, Cat(B(7), Encoding.UTF8.GetBytes("Kitchen"), B(0xC0, svcAt))),
                Rr(B(0xC0, kitchenAt), 33, Srv(8009, B(2, 't', 'v', 0xC0, localAt))),
                Rr(B(0xC0, tvAt), 1, B(10, 0, 0, 7)));
            // A query carrying an answer is not an answer.
            byte[] query = Msg(false, Rr(Name(Svc), 12, Name("Ghost." + Svc)));
            // Den's SRV claims more rdata than the datagram holds, so only its PTR counts: it is
            // reported with the sender's address and port 0.
            byte[] truncated = Msg(true,
                Rr(Name(Svc), 12, Name("Den." + Svc)),
                Rr(Name("Den." + Svc), 33, Srv(1234, Name("den.local")), 40));
            using (Responder r = new Responder(compressed, query, truncated))
            {
                // Ghost is missing because its datagram has QR clear, and Kitchen's fields are
                // resolved entirely through pointers.
                Assert.Equal(new[] { "Den|127.0.0.1|0||", "Kitchen|10.0.0.7|8009|tv.local|" }, Browse(r, new List<string>()));
            }
        }
    }
}
