/*
 * Decides whether driver debug tracing is on. It is on when it started on, when alsoOn returned
 * true at its last check, or when either of two flag files is set. The constructor takes the
 * starting state, and Start watches a per-module flag and a shared flag and polls alsoOn if one is
 * attached; every change runs evaluate. evaluate recomputes the state under a lock, starts or
 * stops the logger, prints the change and raises onChanged. alsoOn must be attached before Start,
 * because Start checks it once to decide whether to poll.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Turns driver debug tracing on and off, from the start setting,
    /// two flag files and an optional system override.
    /// </summary>

    public class SOLNOTECDebugSwitch : IDisposable
    {
        // FIELDS

        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// Optional system override; an exception from it is reported and counts as false.
        /// </summary>
        public Func<bool> alsoOn;

        private bool _isOn = false;
        private SOLNOTECLogger log = new SOLNOTECLogger();
        private Assembly assembly;
        private String module;
        /// <summary>
        /// When true, tracing can never be switched off, because evaluate ORs this in.
        /// </summary>
        private bool atStart;
        private SOLNOTECFileFlag flagDebug;
        private SOLNOTECFileFlag flagDebugAny;
        private SOLNOTECPolling pollFlags;
        private string _driverVersion = "1.0.0";

        private object driverLock = new object();
        /// <summary>
        /// Last result of alsoOn; only a change triggers evaluate.
        /// </summary>
        private bool alsoOnValue;
        private bool isClosing;

        // CONSTRUCTORS

        // Build, but do not Start, so listeners can attach.
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;
            // Starting on means the logger runs from construction, before Start is called.
            this.isOn = atStart;
            if (this.isOn) this.doStart();
        }

        // PROPERTIES

        public SOLNOTECLogger Logger {  get { return this.log; } }

        public bool isOn { get { return this._isOn; } private set { this._isOn = value; } }

        public string driverVersion { get { return this._driverVersion; } private set { this._driverVersion = value; } }

        // METHODS

        public void Dispose()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECDebugSwitch.Dispose");
            // isClosing makes later flag and poll callbacks return early.
            this.isClosing = true;
            if (this.pollFlags != null) this.pollFlags.Dispose();
            if (this.flagDebug != null) this.flagDebug.Dispose();
            if (this.flagDebugAny != null) this.flagDebugAny.Dispose();
            if (this.Logger != null) this.Logger.Stop();
        }

        // Start the flag watcher.
        public void Start()
        {
            // The per-module flag file takes the assembly name, not the module string given to the
            // constructor, which only appears in console lines.
            string module = this.assembly.GetName().Name;
            this.driverVersion = SOLNOTECLicenseFiles.driverVersion(this.assembly);
            // An empty version from the license files falls back to 1.0.0.
            if (this.driverVersion == string.Empty) this.driverVersion = "1.0.0";
            if (this.onConsole != null) this.onConsole("SOLNOTECDebugSwitch.Start | module " + module);
            if (this.atStart) CrestronConsole.PrintLine(this.module + " version " + this.driverVersion + " | driver debug tracing enabled");

            // Either flag turns tracing on.
            this.flagDebug = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.debugFolder, module);
            this.flagDebugAny = new SOLNOTECFileFlag(SOLNOTECLicenseFiles.debugFolder, SOLNOTECLicenseFiles.debugFlagAny);
            SOLNOTECFileFlag[] flags = new SOLNOTECFileFlag[] { this.flagDebug, this.flagDebugAny };
            foreach (SOLNOTECFileFlag flag in flags)
            {
                flag.onException = (message, exception) => { this.report(message, exception); };
                flag.onChanged = (on) => { this.evaluate(); };
                flag.Start();
            }

            // Without alsoOn no poller is created, and Dispose skips it.
            if (this.alsoOn == null) return;        // No system override to poll
            this.pollFlags = new SOLNOTECPolling();
            this.pollFlags.lowPriority = false;
            this.pollFlags.onException = (message, exception) => { this.report(message, exception); };
            this.pollFlags.onTimedout = () => { this.onAlsoOn(); };
            this.pollFlags.Start(30);
            // Checks once right away, so the override applies before the first poll.
            this.onAlsoOn();
        }

        // The system override armed or cleared.
        private void onAlsoOn()
        {
            if (this.isClosing) return;
            bool value = false;
            try { value = this.alsoOn != null ? this.alsoOn() : false; }
            catch (Exception e) { this.report("SOLNOTECDebugSwitch.onAlsoOn", e); }
            if (value == this.alsoOnValue) return;
            this.alsoOnValue = value;
            this.evaluate();
        }

        public void Log(String message)
        {
            this.Logger.Log(message);
        }

        // Private

        private void evaluate()
        {
            if (this.onConsole != null) this.onConsole("SOLNOTECDebugSwitch.evaluate");
            if (this.isClosing) return;
            bool on;
            lock (this.driverLock)
            {
                // Example: atStart false, override false, module flag clear and shared flag set
                // gives true; all four false gives false.
                on = (!this.atStart && !this.alsoOnValue &&
                     !(this.flagDebug != null ? this.flagDebug.isSet : false) &&
                     !(this.flagDebugAny != null ? this.flagDebugAny.isSet : false)) ? false : true;
                if (on == this.isOn) return;        // No change
                CrestronConsole.PrintLine(this.module + " version " + this.driverVersion + " | driver debug tracing" + (on ? " enabled" : " disabled"));
                this.isOn = on;
                // Turning on starts the logger; turning off stops it.
                if (on) this.doStart(); else this.Logger.Stop();
            }
            // Raised after driverLock is released, and only when the state actually changed.
            if (this.onChanged != null) this.onChanged(on);
        }

        private void doStart()
        {
            this.Logger.Start();
            // The display hook is set only once, so later starts keep the first handler.
            if (this.Logger.displayMessage == null) this.Logger.displayMessage = (message) => { this.printConsole(message); };
        }

        private void report(string message, Exception exception)
        {
            if (this.onException != null) this.onException(message, exception);
        }

        // Logger output, to the device console.
        private void printConsole(string message)
        {
            CrestronConsole.PrintLine(this.module + " version " + this.driverVersion + " | " + message);
        }
    }
}
