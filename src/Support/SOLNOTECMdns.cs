/*
 * Discovers services of one DNS-SD type on the local network by multicasting PTR questions and
 * collecting the replies for a fixed window. Browse resets the shared record tables under
 * lockBrowse, binds one BrowseSocket per local address next to a group listener, resends the
 * queries with doubling pauses, and finally emits instances that were seen but never completed.
 * parseReply fills the tables from answer records and emits an instance as soon as its SRV target
 * has an A address. emit turns an instance into a SOLNOTECMdnsService and marks it done, so each
 * instance is reported once per Browse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Minimal one-shot mDNS/DNS-SD BROWSE client: sends a PTR question for "_service._tcp.local"
    /// to 224.0.0.251:5353 (a QU query from each local address plus a QM query from the listener)
    /// and collects PTR/SRV/TXT/A answers for a window of seconds.
    /// Returned services are plain data and never capture this instance.
    /// </summary>
    public partial class SOLNOTECMdns : IDisposable
    {
        /// <summary>
        /// Optional log sink; every use checks it for null, so leaving it unset silences logging.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Raised from emit with lockBrowse held, either on the thread that delivered the
        /// completing reply or on the Browse caller during the final sweep.
        /// </summary>
        public Action<SOLNOTECMdnsService> onFound;
        /// <summary>
        /// Where Browse sends its queries and listens; a run or test sets 127.0.0.1 and a free port.
        /// </summary>
        public string groupAddress = "224.0.0.251";
        public int groupPort = 5353;

        /// <summary>
        /// Guards every table below; Browse, parseReply and emit touch them only while holding it,
        /// since replies can be delivered by several threads at once.
        /// </summary>
        private readonly object lockBrowse = new object();
        /// <summary>
        /// Null until the first Browse, so replies arriving before then are dropped in parseReply.
        /// </summary>
        private string serviceName;
        /// <summary>
        /// Instance names announced by PTR answers for the current service; emit candidates are
        /// picked only from this set.
        /// </summary>
        private HashSet<string> found;
        /// <summary>
        /// Instance name to SRV target host; hostAddress is looked up by this host name, not by the
        /// instance name.
        /// </summary>
        private Dictionary<string, string> srvTarget;
        /// <summary>
        /// Instance name to SRV port; an instance that never got an SRV record is reported with
        /// port 0.
        /// </summary>
        private Dictionary<string, int> port;
        /// <summary>
        /// Instance name to the source IP of the datagram carrying its PTR, used as the address
        /// when no A record resolves the SRV target.
        /// </summary>
        private Dictionary<string, string> ptrSender;
        /// <summary>
        /// Host name to IPv4 text taken from A records.
        /// </summary>
        private Dictionary<string, string> hostAddress;
        /// <summary>
        /// Owner name to its TXT entries; a later TXT record for the same name replaces the whole
        /// dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> txt;
        /// <summary>
        /// Instances already emitted; both emit call sites skip these, which keeps each instance to
        /// one result per Browse.
        /// </summary>
        private HashSet<string> done;
        /// <summary>
        /// Emitted services in emission order, copied into the returned list at the end of Browse.
        /// </summary>
        private List<SOLNOTECMdnsService> res;
        private bool trace = false;

        /// <summary>
        /// Set true to log every received datagram (diagnostics).
        /// </summary>
        public bool traceRx
        {
            get { return trace; }
            set { trace = value; }
        }

        /// <summary>
        /// Browse a DNS-SD service type (e.g. "_androidtvremote2._tcp") for seconds.
        /// </summary>
        public List<SOLNOTECMdnsService> Browse(string service, int seconds = 3)
        {
            if (onConsole != null) { onConsole("[SOLNOTECMdns] browse " + service + " window=" + seconds + "s"); }
            // Filled only after the window closes, so an exception anywhere before that returns an
            // empty list and is reported through onException.
            List<SOLNOTECMdnsService> list = new List<SOLNOTECMdnsService>();
            try
            {
                // Fresh case-insensitive tables on every call, matching DNS name comparison; a
                // second Browse discards the results of the first, and setting serviceName lets
                // parseReply start accepting replies.
                lock (lockBrowse)
                {
                    serviceName = qname(service);
                    found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    srvTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    port = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    ptrSender = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    hostAddress = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    txt = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    res = new List<SOLNOTECMdnsService>();
                }

                // The QU form sets the top bit of the question class and is sent from each bound
                // socket; the QM form goes out from the group listener.
                byte[] queryQU = query(serviceName, true);
                byte[] queryQM = query(serviceName, false);
                IPEndPoint group = new IPEndPoint(IPAddress.Parse(groupAddress), groupPort);
                List<BrowseSocket> ss = new List<BrowseSocket>();
                using (SOLNOTECUdp rx = new SOLNOTECUdp(groupAddress, groupPort, true, false, true, true))
                {
                    try
                    {
                        foreach (IPAddress a in sourceAddresses())
                        {
                            BrowseSocket s = BrowseSocket.bind(a, this);
                            // A null from bind leaves that address out, so one unusable interface
                            // does not stop the browse.
                            if (s != null) { ss.Add(s); }
                        }
                        // With no bound socket only the listener's QM query goes out.
                        if (ss.Count == 0) { if (onConsole != null) { onConsole("[SOLNOTECMdns] WARN: no usable local address"); } }

                        // Replies reach parseReply from this listener and from each bound socket, and
                        // all of them share the same lock.
                        rx.traceRx = false;
                        rx.onException = logException;
                        rx.onDataBytes = parseReply;
                        rx.multicastTtl = 255;
                        rx.Start();

                        Stopwatch w = Stopwatch.StartNew();
                        int win = Math.Max(1, seconds) * 1000;
                        // Timing for seconds=3: win=3000 and sleep=1000; queries go out at 0 ms
                        // and again after about 1000 ms, when remain is about 2000 and sleep has
                        // doubled to 2000, so that last pause ends the window with no third send.
                        // Zero or negative seconds count as one second.
                        int sleep = Math.Min(1100, win / 3);
                        while (true)
                        {
                            foreach (BrowseSocket sk in ss) { sk.send(queryQU, group); }
                            // The QM query is sent only while the listener is running; the QU
                            // sends above have no such check.
                            if (rx.IsRunning) { rx.Send(queryQM, group); }

                            int remain = (int)(win - w.ElapsedMilliseconds);
                            if (remain <= 0) { break; }
                            Thread.Sleep(Math.Min(sleep, remain));
                            // When this pause reaches the end of the window the loop stops, so no
                            // query goes out after the final pause.
                            if (sleep >= remain) { break; }
                            sleep = sleep * 2;
                        }
                    }
                    finally
                    {
                        // Runs even when sending throws, so every bound socket is disposed before
                        // the listener itself is disposed at the end of the using block.
                        foreach (BrowseSocket sk in ss) { sk.Dispose(); }
                    }
                }

                // resolve anything seen without a full SRV+A in the datagram
                lock (lockBrowse)
                {
                    // Instances heard of by PTR but never completed are emitted with what is
                    // known: empty Host and port 0 without SRV, and the PTR sender as Address when
                    // no A record matched. ToList takes a snapshot before emit changes done.
                    foreach (string name in found.Where(delegate(string x) { return !done.Contains(x); }).ToList())
                    {
                        emit(name);
                    }
                    // res holds the services emitted during the window followed by those from this
                    // sweep.
                    list.AddRange(res);
                }
            }
            catch (Exception ex) { if (onException != null) { onException("browse", ex); } }

            if (onConsole != null) { onConsole("[SOLNOTECMdns] browse returning " + list.Count); }
            return list;
        }

        /// <summary>
        /// Only logs; the sockets and listener are created and disposed inside each Browse call, so
        /// nothing held by this instance needs releasing.
        /// </summary>
        public void Dispose()
        {
            if (onConsole != null) { onConsole("[SOLNOTECMdns] Dispose"); }
        }

        /// <summary>
        /// All usable source addresses; IPAddress.Any when there is none.
        /// </summary>
        private List<IPAddress> sourceAddresses()
        {
            List<IPAddress> list = SOLNOTECUdp.localAddresses(true, this.onConsole, this.onException)
                .Select(delegate(System.Net.NetworkInformation.UnicastIPAddressInformation u) { return u.Address; })
                .ToList();
            // With no address found, IPAddress.Any gives one bind attempt on the wildcard address,
            // so Browse still tries a socket.
            if (list.Count == 0) { list.Add(IPAddress.Any); }
            return list;
        }

        private static string qname(string service)
        {
            // "_foo._tcp" and " _foo._tcp.local. " both become "_foo._tcp.local"; null or empty
            // input becomes ".local".
            string name = (service ?? string.Empty).Trim().TrimEnd('.');
            if (!name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) { return name + ".local"; }
            return name;
        }

        private static byte[] query(string name, bool unicast)
        {
            // Header: ID 0, flags 0, one question, and zero answer, authority and additional
            // records.
            List<byte> packet = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            // Each label is a length byte followed by its UTF-8 bytes; "_a._tcp.local" encodes as
            // 2 "_a" 4 "_tcp" 5 "local" and then the zero terminator.
            foreach (string label in name.Split('.'))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(label);
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.Add(0);
            // Question type 12 (PTR) and class 1, with the class's top bit set only for the
            // unicast (QU) form.
            packet.AddRange(new byte[] { 0, 12, (byte)(unicast ? 0x80 : 0x00), 1 });
            return packet.ToArray();
        }

        /// <summary>
        /// Parses the header and question section outside the lock, then stores records and emits
        /// completed instances under lockBrowse. Any exception is reported as "parse" and the rest
        /// of the datagram is ignored, while records stored before it stay.
        /// </summary>
        private void parseReply(IPEndPoint from, byte[] data)
        {
            if (traceRx) { if (onConsole != null) { onConsole("[SOLNOTECMdns] rx " + data.Length + "B from " + from); } }
            try
            {
                // 12 bytes is the fixed DNS header; anything shorter cannot be parsed.
                if (data.Length < 12) { return; }
                if ((data[2] & 0x80) == 0) { return; }   // queries are not answers

                int start;
                int pos;
                int len;
                int rec;
                // qd is the question count; rr adds the answer, authority and additional counts,
                // so records from every section are handled alike.
                int qd = (data[4] << 8) | data[5];
                int rr = ((data[6] << 8) | data[7]) + ((data[8] << 8) | data[9]) + ((data[10] << 8) | data[11]);

                pos = 12;
                // Each question is a name followed by 4 bytes of type and class, skipped without
                // use.
                for (len = 0; len < qd; len = len + 1) { readName(data, ref pos); pos += 4; }

                lock (lockBrowse)
                {
                    if (serviceName == null) { return; }
                    // Each record is a name, then 10 fixed bytes: type (2), class (2), TTL (4) and
                    // data length (2), then the data itself.
                    for (rec = 0; rec < rr && pos + 10 <= data.Length; rec = rec + 1)
                    {
                        String rname = readName(data, ref pos);
                        if (pos + 10 > data.Length) { break; }

                        int type = (data[pos] << 8) | data[pos + 1];
                        len = (data[pos + 8] << 8) | data[pos + 9];
                        pos += 10;
                        start = pos;
                        // Data running past the buffer ends this datagram, including the emit pass
                        // below; records already stored wait for a later datagram or the final
                        // sweep in Browse.
                        if (start + len > data.Length) { return; }

                        switch (type)
                        {
                            case 12: /* PTR */
                                // Only PTRs owned by the browsed type count; readName gets the
                                // whole datagram because compression pointers may point anywhere
                                // in it.
                                if (rname.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                                {
                                    int ptr = start;
                                    String instance = readName(data, ref ptr);
                                    found.Add(instance);
                                    // A repeated PTR for the same instance keeps the sender of the
                                    // latest datagram.
                                    ptrSender[instance] = from.Address.ToString();
                                }
                                break;
                            case 33: /* SRV: priority weight port target */
                                if (len >= 6)
                                {
                                    int target = start + 6;
                                    // Port is read big-endian from bytes 4 and 5; the record is
                                    // keyed by its owner, the instance name, while the target
                                    // stored is a host name.
                                    port[rname] = ((data[start + 4] << 8) | data[start + 5]);
                                    srvTarget[rname] = readName(data, ref target);
                                }
                                break;
                            case 16: /* TXT */
                                Dictionary<String, String> entries = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                                int at = start;
                                // Length-prefixed strings; Math.Min clamps a string whose length
                                // byte overshoots the record. Example: "id=42" gives id:"42",
                                // "flag" gives flag:"", a zero-length string is skipped, and a
                                // repeated key keeps its last value.
                                while (at < start + len)
                                {
                                    byte size = data[at++];
                                    String entry = Encoding.UTF8.GetString(data, at, Math.Min((int)size, start + len - at));
                                    int eq = entry.IndexOf('=');
                                    at += size;
                                    if (!(entry.Length == 0))
                                    {
                                        entries[eq < 0 ? entry : entry.Substring(0, eq)] = eq < 0 ? String.Empty : entry.Substring(eq + 1);
                                    }
                                }
                                txt[rname] = entries;
                                break;
                            case 1: /* A */
                                // Only 4-byte IPv4 data is stored, under the host name; other
                                // record types fall through unhandled.
                                if (len == 4) { hostAddress[rname] = new IPAddress(new byte[] { data[start], data[start + 1], data[start + 2], data[start + 3] }).ToString(); }
                                break;
                        }
                        // Moves to the next record using the declared length, regardless of how
                        // far readName read inside the data.
                        pos = start + len;
                    }

                    // Emits every found instance not yet done whose SRV target already has an A
                    // address, no matter which datagrams supplied each piece.
                    foreach (string key in found.Where(delegate(string x) { return !done.Contains(x) && srvTarget.ContainsKey(x) && hostAddress.ContainsKey(srvTarget[x]); }).ToList())
                    {
                        emit(key);
                    }
                }
            }
            catch (Exception ex) { if (onException != null) { onException("parse", ex); } }
        }

        /// <summary>
        /// Called only while lockBrowse is held, from parseReply and from the final sweep in
        /// Browse.
        /// </summary>
        private void emit(string instance)
        {
            SOLNOTECMdnsService svc = new SOLNOTECMdnsService();
            string host;
            srvTarget.TryGetValue(instance, out host);
            Dictionary<string, string> record;
            string address;
            int portNo;
            port.TryGetValue(instance, out portNo);
            txt.TryGetValue(instance, out record);
            // The A record of the SRV target wins; otherwise the PTR sender is used, and if both
            // are missing Address becomes empty text.
            if (host == null || !hostAddress.TryGetValue(host, out address)) { ptrSender.TryGetValue(instance, out address); }

            // "Living Room._foo._tcp.local" with serviceName "_foo._tcp.local" gives "Living
            // Room"; a name without that suffix is kept whole.
            svc.Name = instance.EndsWith("." + serviceName, StringComparison.OrdinalIgnoreCase) ? instance.Substring(0, instance.Length - serviceName.Length - 1) : instance;
            svc.Service = serviceName;
            svc.Host = host ?? String.Empty;
            svc.Address = address ?? String.Empty;
            svc.Port = portNo;
            // Without TXT the service keeps its own empty dictionary; with TXT it receives the
            // same dictionary object held in the table.
            if (record != null) { svc.Txt = record; }

            // Marked done before onFound runs, so the instance is already excluded from later emit
            // passes.
            done.Add(instance);
            res.Add(svc);
            if (onConsole != null) { onConsole("[SOLNOTECMdns] found " + svc); }
            // Runs while lockBrowse is held, so a handler must not wait on a thread that takes this
            // lock. Exceptions from the handler are caught so that parsing continues.
            try { if (onFound != null) { onFound(svc); } } catch (Exception ex) { if (onException != null) { onException("onFound", ex); } }
        }

        /// <summary>
        /// Decode a DNS name with compression (RFC 1035 4.1.4), starting at offset; offset advances past the name.
        /// </summary>
        private static string readName(byte[] data, ref int offset)
        {
            // Example: the bytes 3 "foo" C0 0C give "foo" followed by the labels found at offset
            // 12, and offset ends just past the two pointer bytes. The guard caps the loop at 64
            // steps so a pointer cycle cannot spin forever; a name cut short returns the labels
            // read so far.
            int pos = offset;
            bool jumped = false;
            List<String> labels = new List<String>();
            for (int guard = 0; guard < 64 && pos < data.Length; guard = guard + 1)
            {
                byte len = data[pos];
                if (len == 0) { pos = pos + 1; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (pos + 1 >= data.Length) { break; }
                    // Only the first pointer sets offset; later jumps move within the datagram and
                    // do not change where the caller resumes.
                    if (!jumped) { offset = pos + 2; }
                    jumped = true;
                    pos = ((len & 0x3F) << 8) | data[pos + 1];
                    continue;
                }
                if (pos + 1 + len > data.Length) { break; }
                labels.Add(Encoding.UTF8.GetString(data, pos + 1, len));
                pos = pos + len + 1;
            }
            // Without a pointer, offset ends after the zero terminator or wherever reading
            // stopped.
            if (!jumped) { offset = pos; }
            // Labels are joined with dots and no trailing dot, the same form qname produces, so
            // names compare directly.
            return string.Join(".", labels);
        }

        private void logException(string where, Exception error)
        {
            // The where argument is ignored; only the message reaches onConsole.
            if (onConsole != null) { onConsole("[SOLNOTECMdns] exception " + error.Message); }
        }

        /// <summary>
        /// One bound multicast browse socket, with a dedicated receive thread.
        /// </summary>
        private sealed partial class BrowseSocket : IDisposable
        {
            private readonly System.Net.Sockets.Socket sk;
            private readonly SOLNOTECMdns owner;
            private readonly IPAddress localAddress;
            /// <summary>
            /// Volatile, so the false written by Dispose is seen by other threads without a lock.
            /// </summary>
            private volatile bool alive = true;

            private BrowseSocket(System.Net.Sockets.Socket socket, IPAddress local, SOLNOTECMdns browser)
            {
                sk = socket;
                localAddress = local;
                owner = browser;
                // The thread starts inside the constructor, so the socket can receive as soon as
                // it is built; IsBackground keeps it from holding the process open, and the name
                // carries the local address.
                new Thread(rx) { IsBackground = true, Name = "SOLNOTECMdns.rx " + local }.Start();
            }

            public void Dispose()
            {
                alive = false;
                // Errors from Close are swallowed so disposal in Browse's finally cannot throw.
                try { sk.Close(); } catch { }
            }
        }
    }

    /// <summary>
    /// One resolved mDNS service instance.
    /// </summary>
    public class SOLNOTECMdnsService
    {
        private string name;
        private string service;
        private string host;
        private string address;
        private int port;
        /// <summary>
        /// Starts as an empty case-insensitive dictionary, so Txt is never null unless a caller
        /// assigns null.
        /// </summary>
        private Dictionary<string, string> txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Name { get { return name; } set { name = value; } }
        public string Service { get { return service; } set { service = value; } }
        public string Host { get { return host; } set { host = value; } }
        public string Address { get { return address; } set { address = value; } }
        public int Port { get { return port; } set { port = value; } }
        public Dictionary<string, String> Txt { get { return txt; } set { txt = value; } }

        public override string ToString()
        {
            // Service and Txt are left out of the text.
            return String.Format("Name='{0}' Address={1} Port={2} Host='{3}'", Name, Address, Port, Host);
        }
    }
}
