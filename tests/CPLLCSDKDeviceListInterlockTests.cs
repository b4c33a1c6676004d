/*
 * Checks CPLLCSDKDeviceListInterlock through a recording owner that stores each publishState call
 * as entity id equals current value. The test drives setMode and asserts both the interlock's
 * Current and the exact list of publications.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class CPLLCSDKDeviceListInterlockTests
    {
        private class Owner : ICPLLCOwner
        {
            public readonly List<string> published = new List<string>();

            public void publishState(string entityId, IReadOnlyDictionary<string, object> state)
            {
                this.published.Add(entityId + "=" + state["current"]);
            }
        }

        // Job 12: one mode current at a time, empty before any; the host hears each change once.
        [Fact]
        public void setModeKeepsOneModeCurrent()
        {
            Owner owner = new Owner();
            SOLNOTECListButtonsDevice device = new SOLNOTECListButtonsDevice() { Name = "Inputs", coverType = "icon" };
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, device, "mode");

            Assert.Equal(string.Empty, list.Current);
            list.setMode("a");
            Assert.Equal("a", list.Current);
            list.setMode("b");
            // Setting the mode that is already current publishes nothing, so the owner's list
            // holds only two entries.
            list.setMode("b");
            Assert.Equal("b", list.Current);
            Assert.Equal(new[] { "mode=a", "mode=b" }, owner.published);
        }
    }
}
