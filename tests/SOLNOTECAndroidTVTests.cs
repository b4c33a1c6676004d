/*
 * Runs one SOLNOTECAndroidTV client against a local TvStandIn server, with one xUnit class fixture
 * shared by every test in the class. The fixture stores each line the server reports in a locked
 * list. A test calls mark() before it acts and linesFrom() afterwards, so it counts only the lines
 * its own actions produced. Every test calls pair() first, because each one needs the paired link
 * and its player. The tests share one client, so a test that changes enabled or opens a pairing
 * session puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AndroidTVStandIn;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// One TV stand-in on 6467/6466 and one client, paired once (on first use) for all tests.
    /// </summary>
    public class AndroidTVFixture : IDisposable
    {
        public readonly TvStandIn standIn = new TvStandIn(SOLNOTECAndroidTV.cPairPort, SOLNOTECAndroidTV.cPort);
        public readonly SOLNOTECAndroidTV tv = new SOLNOTECAndroidTV();
        /// <summary>
        /// These counters are bumped with Interlocked inside client callbacks and read by waitFor
        /// loops, so both sides see whole values.
        /// </summary>
        public int notPaired, updates, refusedAtNotPaired, notPairedAfterFourth;
        /// <summary>
        /// pair() records its outcomes here rather than asserting them, so one test can check them
        /// whichever test called pair() first.
        /// </summary>
        public bool made, staged, started, keptAfterWrong, available;
        /// <summary>
        /// Both stay null when the server never shows a code, and the test then fails on them.
        /// </summary>
        public bool? wrong, right;
        public string code;
        /// <summary>
        /// The server's onLine handler and the test thread both use this list, so every access goes
        /// through lock(lines).
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly object lockPair = new object();
        /// <summary>
        /// This flag is set before any work starts, so a failed first attempt is never run again;
        /// later tests see the fields that attempt recorded.
        /// </summary>
        private bool isPaired;

        public AndroidTVFixture()
        {
            // The handler is attached before Start so that no early line is lost.
            this.standIn.onLine = (line) => { lock (this.lines) this.lines.Add(line); };
            this.standIn.Start();
            this.tv.onNotPaired = () => Interlocked.Increment(ref this.notPaired);
            this.tv.onUpdate = (device) => Interlocked.Increment(ref this.updates);
        }

        // Job 3 as the extension runs it: refused three times, pair, then the link retries in.
        public void pair()
        {
            lock (this.lockPair)
            {
                if (this.isPaired) return;
                this.isPaired = true;
                string certificatePem, privateKeyPem;
                // The certificate is made and staged before Link, so the refused attempts counted
                // below already have it in place.
                this.made = SOLNOTECAndroidTV.makeCertificate(out certificatePem, out privateKeyPem);
                this.staged = this.tv.setCertificate(certificatePem, privateKeyPem);
                // The mark is taken before Link, so only refusals from this link are counted.
                int from = this.mark();
                this.tv.Link("127.0.0.1", SOLNOTECAndroidTV.cPort);
                AndroidTVFixture.waitFor(() => this.notPaired > 0, 15000);
                // This is a snapshot taken when onNotPaired first fired; the test expects exactly
                // 3.
                this.refusedAtNotPaired = this.linesFrom(from, "remote refused").Count;
                // Waiting for a fourth refusal shows the link keeps retrying after onNotPaired.
                AndroidTVFixture.waitFor(() => this.linesFrom(from, "remote refused").Count >= 4, 5000);
                this.started = this.tv.startPairing("127.0.0.1", "tests", SOLNOTECAndroidTV.cPairPort);
                this.code = this.standIn.code;
                // Without a code there is nothing to submit, and the remaining fields keep their
                // defaults.
                if (this.code == null) return;
                // Same nonce, another first byte: fails the client's own hash check.
                this.wrong = this.tv.finishPairing(((Convert.ToByte(this.code.Substring(0, 2), 16) + 1) % 256).ToString("X2") + this.code.Substring(2));
                // Recorded between the two attempts, this shows the wrong code left the session
                // open for the right one.
                this.keptAfterWrong = this.tv.isPairing;
                this.right = this.tv.finishPairing(this.code);
                // Read after the fourth refusal and after pairing, so a value of 1 means
                // onNotPaired was not raised again.
                this.notPairedAfterFourth = this.notPaired;
                // After pairing, the retrying link has up to 10 seconds to bring the player up.
                this.available = AndroidTVFixture.waitFor(() => this.tv.player.isAvailable, 10000);
            }
        }

        public int mark()
        {
            // The list only ever grows, so its current count works as the start index for a later
            // linesFrom().
            lock (this.lines) return this.lines.Count;
        }

        public List<string> linesFrom(int from, string prefix)
        {
            // Skip(from) drops everything recorded before the mark; the prefix then picks one kind
            // of line.
            lock (this.lines) return this.lines.Skip(from).Where(l => l.StartsWith(prefix)).ToList();
        }

        public static bool waitFor(Func<bool> condition, int ms)
        {
            // The condition is checked before the deadline, so it is tested at least once even
            // when ms is 0, and false comes back only once the deadline has passed with the
            // condition still false.
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // The client is disposed before the server it talks to.
            this.tv.Dispose();
            this.standIn.Dispose();
        }
    }

    public class SOLNOTECAndroidTVTests : IClassFixture<AndroidTVFixture>
    {
        private readonly AndroidTVFixture fx;

        public SOLNOTECAndroidTVTests(AndroidTVFixture fixture)
        {
            this.fx = fixture;
        }

        // Job 3: onNotPaired once after the third refusal, a code shown, wrong code false with the
        // link kept, right code true, then the player available with the TV's vendor and model.
        [Fact]
        public void pairAfterThreeRefusalsThenLinkComesUp()
        {
            this.fx.pair();
            Assert.True(this.fx.made && this.fx.staged);
            // Read together with the 1 checked below, this pins onNotPaired to a single call at
            // the third refusal.
            Assert.Equal(3, this.fx.refusedAtNotPaired);
            Assert.True(this.fx.started);
            Assert.Matches("^[0-9A-F]{6}$", this.fx.code);
            Assert.False(this.fx.wrong);
            Assert.True(this.fx.keptAfterWrong);
            Assert.True(this.fx.right);
            Assert.Equal(1, this.fx.notPairedAfterFourth);
            Assert.True(this.fx.available);
            Assert.True(this.fx.tv.paired);
            Assert.Equal(TvStandIn.cVendor, this.fx.tv.player.Manufacturer);
            Assert.Equal(TvStandIn.cModel, this.fx.tv.player.Model);
        }

        // Job 4: capability handlers reach the TV as a short press whatever their function;
        // key() itself maps Low to 2 and High to 1.
        [Fact]
        public void keysReachTheTvAsShortPresses()
        {
            this.fx.pair();
            // Only the key lines produced by the calls below are compared.
            int from = this.fx.mark();
            var player = this.fx.tv.player;
            // Pulse, toggle and High handlers all expect direction 3, so the handler's function is
            // ignored on this path.
            player.menu.onUp(SOLNOTECCommandFunction.Pulse);
            player.power.onToggle();
            player.channel.onLast(SOLNOTECCommandFunction.Pulse);
            player.mediaMenu.onGuide(SOLNOTECCommandFunction.High);
            this.fx.tv.key(AndroidTVPlayer.cCenter, SOLNOTECCommandFunction.Low);
            this.fx.tv.key(AndroidTVPlayer.cCenter, SOLNOTECCommandFunction.High);
            // The order of the expected lines matches the order of the calls, so this also checks
            // that keys are sent in order.
            AndroidTVFixture.waitFor(() => this.fx.linesFrom(from, "key ").Count >= 6, 5000);
            Assert.Equal(new[] { "key 19 3", "key 26 3", "key 229 3", "key 172 3", "key 23 2", "key 23 1" }, this.fx.linesFrom(from, "key "));
        }

        // Job 9: the link arrives trimmed; a blank one is not sent.
        [Fact]
        public void launchSendsTheLink()
        {
            this.fx.pair();
            int from = this.fx.mark();
            // If the blank link were sent, it would show up ahead of the real one and break the
            // one-element comparison.
            this.fx.tv.launch("  ");
            this.fx.tv.launch(" https://www.netflix.com/title/80057281 ");
            AndroidTVFixture.waitFor(() => this.fx.linesFrom(from, "launch ").Count >= 1, 5000);
            Assert.Equal(new[] { "launch https://www.netflix.com/title/80057281" }, this.fx.linesFrom(from, "launch "));
        }

        // Job 5: power and app reports reach the player, onUpdate once per real change; the
        // volume report is mirrored.
        [Fact]
        public void stateReportsFollowWithOneUpdatePerChange()
        {
            this.fx.pair();
            var player = this.fx.tv.player;
            // These values come straight from the server's constants, with no report sent yet, so
            // they were mirrored when the link came up.
            Assert.Equal(TvStandIn.cVolume, this.fx.tv.volume);
            Assert.Equal(TvStandIn.cVolumeMax, this.fx.tv.volumeMax);
            Assert.False(this.fx.tv.muted);
            // This reaches a known state, online on the home app, whatever earlier tests left
            // behind, before updates are counted.
            this.fx.standIn.setPower(true);
            this.fx.standIn.setApp("com.google.android.tvlauncher");
            Assert.True(AndroidTVFixture.waitFor(() => player.power.state == SOLNOTECDevicePowerState.Online && player.playback.contentInfo.Title == "Android TV Home", 5000));
            // The count is reset only after that state is reached, so only the three reports below
            // are counted.
            Interlocked.Exchange(ref this.fx.updates, 0);
            this.fx.standIn.setPower(false);
            this.fx.standIn.setPower(false);
            this.fx.standIn.setApp("com.netflix.ninja");
            // Reports arrive in order, so the title shows both power reports were handled.
            Assert.True(AndroidTVFixture.waitFor(() => player.playback.contentInfo.Title == "Netflix", 5000));
            Assert.Equal(SOLNOTECDevicePowerState.Off, player.power.state);
            Assert.Equal("com.netflix.ninja", this.fx.tv.currentApp);
            // Power off counts 1, the repeated off counts 0 because nothing changed, and the new
            // app counts 1, for a total of 2.
            Assert.Equal(2, this.fx.updates);
        }

        // Split and joined frames, a varint of five bytes, a frame above 65536.
        [Fact]
        public void deframeSplitsJoinsAndRejects()
        {
            // deframe is private and static, so it is reached by reflection; Invoke wraps anything
            // it throws in TargetInvocationException, which is why the cases below unwrap
            // InnerException.
            var method = typeof(SOLNOTECAndroidTV).GetMethod("deframe", BindingFlags.NonPublic | BindingFlags.Static);
            Func<List<byte>, byte[], List<byte[]>> deframe = (buffer, data) => (List<byte[]>)method.Invoke(null, new object[] { buffer, data });
            // The same rx list is passed to each call and carries unfinished bytes from one call
            // to the next.
            var rx = new List<byte>();
            var payload = Enumerable.Range(0, 150).Select(i => (byte)i).ToArray();
            // 0x96 has its high bit set, so the length varint is not finished and no frame comes
            // out.
            Assert.Empty(deframe(rx, new byte[] { 0x96 }));
            // The length is now 0x16 + 1×128 = 150, but only 100 payload bytes have arrived, so
            // the frame stays buffered.
            Assert.Empty(deframe(rx, new byte[] { 0x01 }.Concat(payload.Take(100)).ToArray()));
            // The last 50 bytes finish the 150-byte frame; 0x02 then starts a two-byte frame, and
            // 0x00 is a zero-length frame that comes back as an empty array.
            var frames = deframe(rx, payload.Skip(100).Concat(new byte[] { 0x02, 0x08, 0x01, 0x00 }).ToArray());
            Assert.Equal(3, frames.Count);
            Assert.Equal(payload, frames[0]);
            Assert.Equal(new byte[] { 0x08, 0x01 }, frames[1]);
            Assert.Empty(frames[2]);
            Assert.Empty(rx);
            // Four continuation bytes are still a varint in progress, so this returns nothing
            // instead of throwing.
            Assert.Empty(deframe(new List<byte>(), new byte[] { 0x80, 0x80, 0x80, 0x80 }));
            // 0x80 0x80 0x04 is 4×16384 = 65536, which is accepted, and the call waits for that
            // many payload bytes.
            Assert.Empty(deframe(new List<byte>(), new byte[] { 0x80, 0x80, 0x04 }));
            var tooLong = Assert.Throws<TargetInvocationException>(() => deframe(new List<byte>(), new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80 }));
            Assert.IsType<InvalidDataException>(tooLong.InnerException);
            // 0x81 0x80 0x04 is 1 + 65536 = 65537, one more than the largest length accepted.
            var tooLarge = Assert.Throws<TargetInvocationException>(() => deframe(new List<byte>(), new byte[] { 0x81, 0x80, 0x04 }));
            Assert.IsType<InvalidDataException>(tooLarge.InnerException);
        }

        // A malformed code is false and keeps the pairing link; case and spaces do not matter.
        [Fact]
        public void malformedCodeKeepsThePairingLink()
        {
            this.fx.pair();
            // This opens a new pairing session on a client that is already paired.
            Assert.True(this.fx.tv.startPairing("127.0.0.1", "tests", SOLNOTECAndroidTV.cPairPort));
            try
            {
                // Five characters and a non-hex "G" are both rejected without closing the session.
                Assert.False(this.fx.tv.finishPairing("12345"));
                Assert.False(this.fx.tv.finishPairing("12345G"));
                Assert.True(this.fx.tv.isPairing);
                Assert.True(this.fx.tv.finishPairing(" " + this.fx.standIn.code.ToLowerInvariant() + " "));
            }
            finally
            {
                // The session is cancelled in finally, so later tests never find a pairing session
                // open.
                this.fx.tv.cancelPairing();
            }
        }

        // Disabled: keys and links are dropped, but the ping is still answered.
        [Fact]
        public void disabledStopsKeysButStillAnswersPings()
        {
            this.fx.pair();
            int from = this.fx.mark();
            // The client is shared, so enabled is set back to true in finally.
            this.fx.tv.enabled = false;
            try
            {
                this.fx.tv.player.menu.onDown(SOLNOTECCommandFunction.Pulse);
                this.fx.tv.launch("https://www.netflix.com/");
                // A key sent before the ping reply would be printed before it.
                Assert.True(AndroidTVFixture.waitFor(() => this.fx.linesFrom(from, "pong ").Count > 0, 7000));
                // These empty checks mean something only after the pong wait; without it they
                // could pass just because lines had not arrived yet.
                Assert.Empty(this.fx.linesFrom(from, "key "));
                Assert.Empty(this.fx.linesFrom(from, "launch "));
            }
            finally
            {
                this.fx.tv.enabled = true;
            }
        }
    }
}
