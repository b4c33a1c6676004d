/*
 * Tests the extension end to end against TvStandIn over loopback. PairedExtensionFixture starts
 * the TV and applies host and port, then waits for a code. It applies a wrong code, a blank one
 * and the right one in that order, then waits for the entity to report available. xUnit builds the
 * fixture once for all of ExtensionTests, so the tests share one pairing and one list of TV lines.
 * Host bundles the controller, the resources and the extension, and tests drive configuration
 * through apply and read entity state through state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidTVStandIn;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK.AndroidTV;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The extension as the host creates it, connected and paired once with the TV stand-in.
    /// </summary>
    public class PairedExtensionFixture : IDisposable
    {
        /// <summary>
        /// These are opaque configuration item ids and the entity id. The first test fixes cHost,
        /// cPort and cCode as the extension's three items, in that order.
        /// </summary>
        public const string cHost = "EAA8933072BC78B", cPort = "EAA8933072BC75A", cCode = "EAA8933072BC5BA", cEntity = "EAA8933072B9A71";
        /// <summary>
        /// These are keys into the controller's saved values; the pairing test reads the
        /// certificate and code from them.
        /// </summary>
        public const string cSavedCertificate = "EAA8933072BC5F8", cSavedKey = "EAA8933072BC5E8", cSavedCode = "EAA8933072BC5D1";
        public readonly TvStandIn standIn = new TvStandIn();
        public readonly List<string> lines = new List<string>();
        public readonly Host host = new Host();
        /// <summary>
        /// The results of the three code steps are kept so tests can assert them after the fixture
        /// has run once.
        /// </summary>
        public readonly ConfigurationItemErrors wrong, empty, right;
        public readonly string code;

        public PairedExtensionFixture()
        {
            // onLine is called from the TV's connection threads, so every access to lines is
            // locked.
            this.standIn.onLine = (line) => { lock (this.lines) this.lines.Add(line); };
            this.standIn.Start();
            // The port is passed as a long so that apply builds a numeric entity value for it.
            this.host.apply(cHost, "127.0.0.1", cPort, 6466L);
            AndroidTVFixture.waitFor(() => this.standIn.code != null, 20000);
            this.code = this.standIn.code;
            // Only the first two hex digits are changed, raised by one modulo 256. A code A1B2C3
            // becomes a2B2C3, and FF wraps to 00.
            this.wrong = this.host.apply(cCode, ((Convert.ToByte(this.code.Substring(0, 2), 16) + 1) % 256).ToString("x2") + this.code.Substring(2));
            this.empty = this.host.apply(cCode, " ");
            // The right code is sent in lower case, and the test expects it to be accepted.
            this.right = this.host.apply(cCode, this.code.ToLowerInvariant());
            // An is-true check passes only for a boxed true, so a missing state or a non-bool
            // value keeps waiting.
            AndroidTVFixture.waitFor(() => this.host.state("available") is true, 15000);
        }

        public bool tvPrinted(string line, int ms = 8000)
        {
            return AndroidTVFixture.waitFor(() => { lock (this.lines) return this.lines.Contains(line); }, ms);
        }

        public void Dispose()
        {
            // The host is disposed first, so the extension disconnects before the TV's listeners
            // stop.
            this.host.Dispose();
            this.standIn.Dispose();
        }
    }

    /// <summary>
    /// The host's part: its configuration controller and entity states, and the extension it creates.
    /// </summary>
    public class Host : IDisposable
    {
        public readonly DataDrivenConfigurationController controller = new DataDrivenConfigurationController();
        public readonly DriverImplementationResources resources;
        public readonly Extension extension;
        public int published;

        public Host(IReadOnlyDictionary<string, object> saved = null)
        {
            // Saved values go into the controller before the resources and extension exist, so a
            // new extension starts with them; the restart test depends on this.
            foreach (var value in saved ?? new Dictionary<string, object>()) this.controller.Save(value.Key, value.Value);
            this.resources = new DriverImplementationResources(this.controller);
            // Every publication is counted, which lets the restart test show that a disposed
            // extension stops publishing.
            this.resources.EntityStateChanged += (id, state) => this.published++;
            this.extension = new Extension(new DriverControllerCreationArgs(), this.resources);
        }

        public ConfigurationItemErrors apply(params object[] idsAndValues)
        {
            var values = new Dictionary<string, DriverEntityValue>();
            for (int i = 0; i < idsAndValues.Length; i += 2)
                values[(string)idsAndValues[i]] = idsAndValues[i + 1] is long number ? new DriverEntityValue(number) : new DriverEntityValue((string)idsAndValues[i + 1]);
            return this.controller.ApplyStep("apply", values);
        }

        public object state(string key)
        {
            var state = this.resources.EntityState(PairedExtensionFixture.cEntity);
            // The result is null while the entity has published no state yet.
            return state == null ? null : state[key];
        }

        public void Dispose()
        {
            this.extension.Dispose();
        }
    }

    public class ExtensionTests : IClassFixture<PairedExtensionFixture>
    {
        private readonly PairedExtensionFixture paired;

        public ExtensionTests(PairedExtensionFixture paired)
        {
            this.paired = paired;
        }

        [Fact]
        public void startHandsTheItemsAndThePlayerToTheHost()
        {
            using (var host = new Host())
            {
                Assert.Equal(new[] { PairedExtensionFixture.cHost, PairedExtensionFixture.cPort, PairedExtensionFixture.cCode }, host.controller.Items.Select(i => i.Id));
                Assert.Equal(false, host.state("available"));
                Assert.Equal("Off", host.state("power"));
                // A fresh host accepts an empty host value without errors.
                Assert.Null(host.apply(PairedExtensionFixture.cHost, ""));
            }
        }

        [Fact]
        public void connectsPairsAndKeepsTheCertificate()
        {
            // Only the code item reports an error for the wrong code.
            Assert.Equal(new[] { PairedExtensionFixture.cCode }, this.paired.wrong.Keys);
            Assert.Null(this.paired.empty);
            Assert.Null(this.paired.right);
            Assert.Equal(true, this.paired.host.state("available"));
            Assert.Equal(TvStandIn.cVendor, this.paired.host.state("manufacturer"));
            Assert.Equal(TvStandIn.cModel, this.paired.host.state("model"));
            var saved = this.paired.host.controller.SavedValues();
            Assert.Equal(this.paired.code, saved[PairedExtensionFixture.cSavedCode]);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", (string)saved[PairedExtensionFixture.cSavedCertificate]);
            // applying the same host and port again neither reconnects nor pairs again
            Assert.Null(this.paired.host.apply(PairedExtensionFixture.cHost, "127.0.0.1", PairedExtensionFixture.cCode, this.paired.code));
            Assert.Equal(this.paired.code, this.paired.standIn.code);
        }

        [Fact]
        public void keysStateReportsAndLicenceReachTheHostAndTheTv()
        {
            var player = (SOLNOTECVideoServerDevice)this.paired.host.extension.Device;
            player.Capabilities.menuButton.onUp(SOLNOTECCommandFunction.Pulse);
            // onUpdate follows the button press; the key line is expected at the TV only after it.
            this.paired.host.extension.onUpdate();
            Assert.True(this.paired.tvPrinted("key 19 3"));

            this.paired.standIn.setApp("com.netflix.ninja");
            Assert.True(AndroidTVFixture.waitFor(() => "Netflix".Equals(this.paired.host.state("title")), 8000));
            this.paired.standIn.setPower(false);
            // Both checks poll because reports arrive on the extension's connection
            // asynchronously.
            Assert.True(AndroidTVFixture.waitFor(() => "Off".Equals(this.paired.host.state("power")), 8000));

            this.paired.host.extension.licenseStateChanged(false);
            Assert.Equal(false, this.paired.host.state("available"));
            // This press happens while the licence is off, and it must never reach the TV.
            player.Capabilities.mediaChannel.onLast(SOLNOTECCommandFunction.Pulse);
            this.paired.host.extension.licenseStateChanged(true);
            player.Capabilities.mediaChannel.onUp(SOLNOTECCommandFunction.Pulse);
            // keys go out in order: once the later one arrives, the unlicensed one never will
            Assert.True(this.paired.tvPrinted("key 166 3"));
            // Keys reach the TV in order, so once the later key has printed, the missing line of
            // the unlicensed press shows it was dropped, not delayed.
            lock (this.paired.lines) Assert.DoesNotContain("key 229 3", this.paired.lines);
            Assert.Equal(true, this.paired.host.state("available"));
        }

        [Fact]
        public void restartReusesTheSavedPairingAndDisposeStopsCallbacks()
        {
            int connected;
            // Connections are counted relative to earlier tests, since the fixture's line list is
            // shared.
            lock (this.paired.lines) connected = this.paired.lines.Count(l => l == "remote connected");
            var host = new Host(this.paired.host.controller.SavedValues());
            // No code step is applied here, so becoming available relies on the certificate held
            // in the saved values.
            host.apply(PairedExtensionFixture.cHost, "127.0.0.1", PairedExtensionFixture.cPort, 6466L);
            Assert.True(AndroidTVFixture.waitFor(() => host.state("available") is true, 10000));
            lock (this.paired.lines) Assert.Equal(connected + 1, this.paired.lines.Count(l => l == "remote connected"));

            host.Dispose();
            int published = host.published;
            Assert.True(this.paired.tvPrinted("remote disconnected"));
            this.paired.standIn.setPower(true);
            // The wait gives any late callback time to arrive; an unchanged count shows that the
            // disposed extension published nothing after the power change.
            System.Threading.Thread.Sleep(2500);
            Assert.Equal(published, host.published);
            // The count is still one higher than at the start, so the disposed host did not
            // reconnect.
            lock (this.paired.lines) Assert.Equal(connected + 1, this.paired.lines.Count(l => l == "remote connected"));
        }
    }
}
