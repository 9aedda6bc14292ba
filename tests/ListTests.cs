/*
 * Checks that an interlocked list of three items, created for a buttons device named Blinds,
 * starts with no current mode and that each setMode replaces Current and is logged through the
 * owning Extension.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Netatmo.Weather;
using Xunit;
using static SOLNOTEC.Support.SOLNOTECText;
using static SOLNOTEC.Tests.Helpers;

namespace SOLNOTEC.Tests
{
    public class ListTests
    {
        [Fact]
        public void InterlockListOfThreeHasOneCurrentMode()
        {
            var resources = new DriverImplementationResources();
            // Debug logging has to be on for the list's messages to reach the captured console.
            resources.InitLogger.DebugEnabled = true;
            // Declared outside the lambda so that Current can still be read after the owner is
            // disposed.
            CPLLCSDKDeviceListInterlock list = null;

            var printed = console(() =>
            {
                using var owner = new Extension(new DriverControllerCreationArgs(), resources);
                list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "Blinds" }, "mode", 3);
                Assert.Equal("", list.Current);
                list.setMode("Open");
                Assert.Equal("Open", list.Current);
                list.setMode("Close");
            });

            Assert.Equal("Close", list.Current);
            // Each expected message begins with the text returned by cs(391).
            Assert.Contains(cs(391) + " new list from Blinds for mode with 3 items", printed);
            Assert.Contains(cs(391) + " setMode from Blinds for Open", printed);
            Assert.Contains(cs(391) + " setMode from Blinds for Close", printed);
        }
    }
}
