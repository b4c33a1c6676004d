/*
 * Tests SOLNOTECDebugSwitch by writing and deleting flag files in a private temporary folder. The
 * constructor points SOLNOTECLicenseFiles.debugFolder at a fresh folder, and Dispose restores the
 * saved value and deletes the folder with everything in it. This keeps flag files from one test
 * away from another. Each test then polls for up to five seconds to see onChanged, isOn and the
 * logger react.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using Xunit;

public class SOLNOTECDebugSwitchTests : IDisposable
{
    private readonly Assembly assembly = typeof(SOLNOTECDebugSwitch).Assembly;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the folder in use
    /// before the constructor replaces it.
    /// </summary>
    private readonly string saved = SOLNOTECLicenseFiles.debugFolder;
    /// <summary>
    /// A GUID in the name gives every test instance its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "solnotec-debug-" + Guid.NewGuid().ToString("N"));

    public SOLNOTECDebugSwitchTests()
    {
        Directory.CreateDirectory(this.folder);
        SOLNOTECLicenseFiles.debugFolder = this.folder;
    }

    public void Dispose()
    {
        SOLNOTECLicenseFiles.debugFolder = this.saved;
        Directory.Delete(this.folder, true);
    }

    private static bool waitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        // The condition is checked once more after the loop, so a result that turns true right at
        // the five-second limit still passes.
        return condition();
    }

    [Fact]
    public void flagFilesTurnTracingOnAndOff()
    {
        List<bool> changes = new List<bool>();
        List<string> traced = new List<string>();
        using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(this.assembly, "AndroidTV", false))
        {
            // Both lists are locked on both sides, because the handlers add to them while waitFor
            // and the assertions read them.
            debug.onChanged = (on) => { lock (changes) changes.Add(on); };
            debug.Logger.displayMessage = (message) => { lock (traced) traced.Add(message); };
            debug.Start();
            // Logged while tracing is off; the final traced list holding only the two names shows
            // this message was dropped.
            debug.Log("before");
            Assert.False(debug.isOn);

            int count = 0;
            // A flag named after the assembly and one named "any" both turn tracing on. Each pass
            // expects exactly one true and then one false change, so count grows by 2.
            foreach (string name in new string[] { this.assembly.GetName().Name, "any" })
            {
                string flag = Path.Combine(this.folder, name);
                File.WriteAllText(flag, "");
                // onChanged comes after the logger has started
                Assert.True(waitFor(() => { lock (changes) return changes.Count == count + 1; }));
                Assert.True(debug.isOn);
                // Logged while tracing is on, so it must appear in traced.
                debug.Log(name);
                File.Delete(flag);
                Assert.True(waitFor(() => { lock (changes) return changes.Count == count + 2; }));
                Assert.False(debug.isOn);
                count += 2;
            }
            Assert.True(waitFor(() => { lock (traced) return traced.Count == 2; }));
            lock (traced) Assert.Equal(new string[] { this.assembly.GetName().Name, "any" }, traced);
            // Four changes in strict on/off order show that each create and each delete was
            // reported exactly once.
            lock (changes) Assert.Equal(new bool[] { true, false, true, false }, changes);
        }
    }

    [Fact]
    public void atStartAlsoOnAndDisposeRules()
    {
        string any = Path.Combine(this.folder, "any");
        int evaluated = 0;
        bool changed = false;
        // With true passed here, creating and deleting "any" still runs the evaluation twice,
        // counted through onConsole, but isOn stays true and onChanged never fires.
        using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(this.assembly, "AndroidTV", true))
        {
            debug.onChanged = (on) => { changed = true; };
            debug.onConsole = (line) => { if (line.EndsWith("evaluate")) Interlocked.Increment(ref evaluated); };
            debug.Start();
            File.WriteAllText(any, "");
            Assert.True(waitFor(() => evaluated == 1));
            File.Delete(any);
            Assert.True(waitFor(() => evaluated == 2));
            Assert.True(debug.isOn);
            Assert.False(changed);
        }

        Exception reported = null;
        using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(this.assembly, "AndroidTV", false))
        {
            // When alsoOn throws, the exception reaches onException and isOn stays false instead
            // of Start failing.
            debug.alsoOn = () => { throw new InvalidOperationException("override"); };
            debug.onException = (message, exception) => { reported = exception; };
            debug.Start();
            Assert.False(debug.isOn);
            Assert.IsType<InvalidOperationException>(reported);
        }
        using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(this.assembly, "AndroidTV", false))
        {
            // When alsoOn returns true, Start turns tracing on with no flag file present.
            debug.alsoOn = () => true;
            debug.Start();
            Assert.True(debug.isOn);
        }

        // A switch created, started and disposed must ignore a flag file written afterwards;
        // changed is reused here and is known to be false from the first block.
        SOLNOTECDebugSwitch disposed = new SOLNOTECDebugSwitch(this.assembly, "AndroidTV", false);
        disposed.onChanged = (on) => { changed = true; };
        disposed.Start();
        disposed.Dispose();
        File.WriteAllText(any, "");
        Thread.Sleep(1500);
        Assert.False(disposed.isOn);
        Assert.False(changed);
    }
}
