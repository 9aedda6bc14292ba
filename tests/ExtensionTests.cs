using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Netatmo.Weather;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController;
using static SOLNOTEC.Support.SOLNOTECText;
using static SOLNOTEC.Tests.Helpers;

namespace SOLNOTEC.Tests
{
    /// <summary>The extension with its licence check passed, as the tests alone may do.</summary>
    class LicensedExtension : Extension
    {
        /// <summary>
        /// isLicensed is set only after the base constructor has run, so whatever that constructor
        /// does happens unlicensed; licensed() calls onIsLicensed directly instead of going through
        /// any licence check.
        /// </summary>
        public LicensedExtension() : base(new DriverControllerCreationArgs(), new DriverImplementationResources()) { isLicensed = true; }

        public void licensed() => onIsLicensed();
    }

    /// <summary>The SDK's protected calls, on a configuration of one required field.</summary>
    class SdkExtension : CPLLCSDKExtension
    {
        /// <summary>
        /// Declares one required string field, address, before establishConfiguration, so that the
        /// test's apply calls are checked against it; an empty address gives cRequired in
        /// SdkLinkerApplyAndErrors.
        /// </summary>
        public SdkExtension() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECWeatherDevice(), new CPLLCSDKDeviceSettings(), "sdk")
        {
            Config.addString("address", "Address", "", "", true, false);
            establishConfiguration(ApplyConfigurationItems);
        }

        public void link(string key, Action action) => linkInBackground(key, action);
        public void done() => linkDone();
        public string linked => linkedKey;
        public void apply(Action steps, Action update) => useApply(steps, update);
        /// <summary>
        /// Clears eDict, calls the one invalid helper that matches the key (any other key calls
        /// none) and returns a copy, so each result keeps its entries when the next call clears
        /// eDict again.
        /// </summary>
        public Dictionary<string, string> error(string key) { eDict.Clear(); if (key == "ip") invalidIPAddress(); if (key == "user") invalidUsernamePassword(); if (key == "token") invalidToken(); if (key == "url") invalidURL(); return new Dictionary<string, string>(eDict); }
    }

    public class ExtensionTests : IDisposable
    {
        readonly Cloud cloud = new Cloud();

        public ExtensionTests()
        {
            var library = Path.GetDirectoryName(typeof(Extension).Assembly.Location);
            File.WriteAllText(Path.Combine(library, cs(428)), cs(398) + ": " + cloud.server.url + "\n");
            // Empties the saved settings folder, so that a token saved by an earlier test is not
            // read by this one.
            clearSaved();
        }

        public void Dispose()
        {
            cloud.Dispose();
            clearSaved();
        }

        static void clearSaved()
        {
            if (Directory.Exists(CPLLCSDKConfiguration.cSaved))
                Directory.Delete(CPLLCSDKConfiguration.cSaved, true);
        }

        /// <summary>
        /// Puts id under cs(173), secret under cs(183), token under cs(533) and station under
        /// cs(171); station defaults to empty. These are the first four field ids, in the order the
        /// first test checks.
        /// </summary>
        static Dictionary<string, DriverEntityValue?> values(string id, string secret, string token, string station = "")
            => new Dictionary<string, DriverEntityValue?>
            {
                [cs(173)] = new DriverEntityValue(id), [cs(183)] = new DriverEntityValue(secret),
                [cs(533)] = new DriverEntityValue(token), [cs(171)] = new DriverEntityValue(station)
            };

        /// <summary>
        /// Calls the controller as the host would, with an empty step id; the answer maps field ids
        /// to error texts.
        /// </summary>
        static ConfigurationItemErrors apply(CPLLCSDKExtensionBase extension, ApplyConfigurationAction action, Dictionary<string, DriverEntityValue?> values)
            => extension.ConfigurationController.ApplyConfigurationItemValues(action, "", values);

        /// <summary>Signs in with the sample account and waits until the stations were read.</summary>
        Extension signIn(Extension extension, string station = "", string token = "sample-refresh")
        {
            // ApplyProperties starts the sign-in; the wait passes once the private client exists
            // and reports isLinked, within waitFor's default of 10 seconds.
            apply(extension, ApplyConfigurationAction.ApplyProperties, values("sample-client", "sample-secret", token, station));
            Assert.True(waitFor(() => netatmo(extension)?.isLinked == true));
            return extension;
        }

        /// <summary>
        /// Null before sign-in and after Dispose, as DisposeStopsPollingAndReleasesTimers checks,
        /// which is why signIn reads it with ?.
        /// </summary>
        static SOLNOTECNetatmo netatmo(Extension extension)
            => (SOLNOTECNetatmo)typeof(Extension).GetField("_netatmo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(extension);

        /// <summary>
        /// GetType().GetField finds only fields declared on the owner's runtime type; for any other
        /// name it returns null and GetValue then throws.
        /// </summary>
        static T field<T>(object owner, string name)
            => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        [Fact]
        public void StartMakesDeviceFieldsDebugSwitchAndLicence()
        {
            using var extension = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());

            // The field ids come in this order: the four that values() fills, then cs(1115), which
            // the save test shows carries the licence error.
            Assert.Equal(new[] { cs(173), cs(183), cs(533), cs(171), cs(1115) }, extension.ConfigurationController.Args.Definition.Items.Select(i => i.Id));
            Assert.Equal(cs(136), extension.ConfigurationController.Args.Definition.Items[0].Label);
            Assert.Equal("", extension.Config.getSavedNewest(cs(427)));
            Assert.Equal("", extension.Config.getSaved(cs(1103), "none"));
            Assert.IsType<NetatmoStation>(extension.Device);
            // The debug switch already holds its polling checker right after construction, before
            // any sign-in.
            Assert.NotNull(field<SOLNOTECPolling>(extension.DebugSwitch, "checker"));
            Assert.False(extension.License.isLicensed);
            // Unlicensed, the notice is the property shown; the signed-in test below checks that
            // it stays the only one.
            Assert.Equal(CPLLCSDKExtensionBase.cLicenseNotice, extension.Properties[CPLLCSDKExtensionBase.cNotice]);
        }

        [Fact]
        public void SaveValidatesCredentialsAndToken()
        {
            using var extension = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
            var save = ApplyConfigurationAction.SaveProperties;

            // Each bad input is tried alone: an empty id or secret gives cs(794) on that field, a
            // wrong secret gives cs(838) on the id field.
            Assert.Equal(cs(794), apply(extension, save, values("", "sample-secret", "t"))[cs(173)]);
            Assert.Equal(cs(794), apply(extension, save, values("sample-client", "", "t"))[cs(183)]);
            Assert.Equal(cs(838), apply(extension, save, values("sample-client", "wrong", "t"))[cs(173)]);
            var errors = apply(extension, save, values("sample-client", "sample-secret", ""));
            Assert.Equal(cs(906), errors[cs(533)]);
            Assert.Equal(CPLLCSDKExtensionBase.cLicenseError, errors[cs(1115)]);
            // Exactly two errors: the empty token's and the licence error on cs(1115), so the
            // licence error comes alongside field errors rather than instead of them.
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void SignedInReadingsShowOnlyBehindTheLicence()
        {
            // An unlicensed extension still signs in and sees its device available, yet shows no
            // readings: its properties hold only the notice, and validating still gives the
            // licence error.
            using (var unlicensed = signIn(new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources())))
            {
                Assert.True(unlicensed.Device.isAvailable);
                Assert.Equal(new[] { CPLLCSDKExtensionBase.cNotice }, unlicensed.Properties.Keys);
                Assert.Equal(CPLLCSDKExtensionBase.cLicenseError, apply(unlicensed, ApplyConfigurationAction.ValidateProperties, values("sample-client", "sample-secret", "", ""))[cs(1115)]);
            }

            using var extension = new LicensedExtension();
            apply(extension, ApplyConfigurationAction.ValidateProperties, values("sample-client", "sample-secret", (string)cloud.account["refresh_tokens"][0]));
            Assert.True(waitFor(() => extension.Properties.GetValueOrDefault("available") == "True"));
            var shown = extension.Properties;
            // Readings are compared as the strings shown, taken from the sample stations in
            // account.json.
            Assert.Equal(("8.3", "81", "1013.2", "70:ee:50:00:00:01"), (shown["temperature"], shown["humidity"], shown["pressure"], shown["serial"]));
            Assert.Equal(("5", "7.5", "270"), (shown["wind speed"], shown["wind gust"], shown["wind direction"]));
            Assert.Equal(("True", "1.2", "6.5", "35"), (shown["raining"], shown["rain rate"], shown["rain today"], shown["elevation"]));
            Assert.Equal(("21.5", "45", "19", "17.5"), (shown["indoor temperature"], shown["indoor humidity"], shown["indoor.1 temperature"], shown["indoor.2 temperature"]));
            Assert.False(shown.ContainsKey("indoor.3 temperature"));

            // Once the licence handler has run, validating with an empty token returns no errors
            // at all and the readings stay shown.
            extension.licensed();
            Assert.Empty(apply(extension, ApplyConfigurationAction.ValidateProperties, values("sample-client", "sample-secret", "")));
            Assert.Equal("8.3", extension.Properties["temperature"]);
        }

        [Fact]
        public void StationIsChosenByNameOrIdAndAnUnknownOneIsNamed()
        {
            using var extension = new LicensedExtension();
            // The lower-case name "cabin" picks the station listed as Cabin, whose serial ends in
            // 02, so the name match ignores case.
            signIn(extension, "cabin");
            Assert.True(waitFor(() => extension.Properties.GetValueOrDefault("serial") == "70:ee:50:00:00:02"));

            // An upper-case id picks the first station, shown with a lower-case serial, and the
            // property is asserted without waiting, so a change of station while signed in shows
            // at once.
            apply(extension, ApplyConfigurationAction.ApplyProperties, values("sample-client", "sample-secret", "", "70:EE:50:00:00:01"));
            Assert.Equal("70:ee:50:00:00:01", extension.Properties["serial"]);

            var errors = apply(extension, ApplyConfigurationAction.SaveProperties, values("sample-client", "sample-secret", "", "Attic"));
            // An unknown name is reported on the station field as cs(655), the name given, cs(497)
            // and Garden, then cs(486) and Cabin.
            Assert.Equal(cs(655) + "Attic" + cs(497) + "Garden" + cs(486) + "Cabin", errors[cs(171)]);
        }

        [Fact]
        public void RotatedTokenIsSavedUsedAgainAndClearedWhenRevoked()
        {
            using (signIn(new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources()))) { }
            var rotated = (string)cloud.account["refresh_tokens"][0];
            Assert.Equal(rotated, new CPLLCSDKConfiguration("SOLNOTEC.SDK.Netatmo.Weather").getSavedNewest(cs(427)));

            // New access tokens now last one second, so the next refresh has to use the refresh
            // token again.
            cloud.account["expires_in"] = 1;
            // An empty token makes the extension fall back to the saved rotated token; the sign-in
            // succeeding shows that it did.
            using (var again = signIn(new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources()), token: ""))
            {
                Assert.True(waitFor(() => again.Device.isAvailable));
                ((Newtonsoft.Json.Linq.JArray)cloud.account["refresh_tokens"]).Clear();
                Thread.Sleep(1100);
                // With the list emptied every refresh token is refused, so this refresh fails, and
                // the extension clears the saved token and marks the device unavailable.
                netatmo(again).Refresh();
                Assert.True(waitFor(() => again.Config.getSavedNewest(cs(427)) == ""));
                Assert.False(again.Device.isAvailable);
            }
            // A new configuration object also reads empty, so the cleared token was removed from
            // the saved store, not only in memory.
            Assert.Equal("", new CPLLCSDKConfiguration("SOLNOTEC.SDK.Netatmo.Weather").getSavedNewest(cs(427)));
        }

        [Fact]
        public void DebugFollowsTheHostAndTheFlagFileForTheClientToo()
        {
            var resources = new DriverImplementationResources();
            // With host debugging on, isTesting holds from construction, so the constructor's own
            // steps are printed after cs(391).
            resources.InitLogger.DebugEnabled = true;
            var printed = console(() =>
            {
                using var host = new Extension(new DriverControllerCreationArgs(), resources);
                Assert.True(host.isTesting);
            });
            Assert.Contains(cs(391) + " addString " + cs(173), printed);

            // Without host debugging, an empty file under cRoot named after the extension's
            // assembly turns debugging on; the switch notices it, and its removal, within 5
            // seconds.
            var flag = Path.Combine(cRoot, typeof(Extension).Assembly.GetName().Name);
            printed = console(() =>
            {
                using var extension = signIn(new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources()));
                Assert.False(extension.isTesting);
                // Printed only while debugging is on: the lines sent before the file appears and
                // after it is deleted must not show.
                extension.toConsole("while off");
                File.WriteAllText(flag, "");
                try
                {
                    Assert.True(waitFor(() => extension.isTesting, 5));
                    extension.toConsole("while on");
                }
                finally { File.Delete(flag); }
                Assert.True(waitFor(() => !extension.isTesting, 5));
                extension.toConsole("off again");
                // The file is made again so that Dispose runs with debugging on and its line is
                // captured; finally deletes it whatever the wait gives, so no later test starts in
                // debug.
                File.WriteAllText(flag, "");
                try { Assert.True(waitFor(() => extension.isTesting, 5)); }
                finally { File.Delete(flag); }
            });
            Assert.Contains(cs(391) + " while on", printed);
            Assert.DoesNotContain("while off", printed);
            Assert.DoesNotContain("off again", printed);
            // The client's dispose line shows that the client prints through the same debug
            // switch.
            Assert.Contains(cs(391) + " dispose Netatmo commands", printed);
        }

        [Fact]
        public void DisposeStopsPollingAndReleasesTimers()
        {
            // Not in a using, since the test disposes it midway and then checks what is left.
            var extension = signIn(new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources()));
            var client = netatmo(extension);
            // The client's poll timer appears only after sign-in, so it is awaited before the
            // three timers are gathered.
            Assert.True(waitFor(() => field<SOLNOTECPolling>(client, "poll") != null));
            var timers = new[] { field<SOLNOTECPolling>(client, "poll"), field<SOLNOTECPolling>(extension.DebugSwitch, "checker"), field<SOLNOTECPolling>(extension.License, "checker") };
            Assert.All(timers, t => Assert.True(waitFor(() => t.isRunning)));

            extension.Dispose();

            // Dispose stops all three timers, sets the private client field to null and empties
            // the client's device list.
            Assert.All(timers, t => Assert.True(waitFor(() => !t.isRunning)));
            Assert.Null(netatmo(extension));
            Assert.Empty(client.devices);
        }

        [Fact]
        public void SdkLinkerApplyAndErrors()
        {
            using var sdk = new SdkExtension();
            var retrying = cs(1126);

            var attempts = 0;
            // Throws on the first two runs and calls done() on the third, so linkedKey becomes
            // "one" after exactly three attempts; the wait of up to 8 seconds covers the retries.
            sdk.link("one", () => { if (++attempts < 3) throw new InvalidOperationException("not yet"); sdk.done(); });
            Assert.True(waitFor(() => sdk.linked == "one", 8));
            Assert.Equal(3, attempts);

            var empty = new Dictionary<string, DriverEntityValue?> { ["address"] = new DriverEntityValue("") };
            var given = new Dictionary<string, DriverEntityValue?> { ["address"] = new DriverEntityValue("10.0.0.9") };
            // A link that never succeeds: Apply comes to report cs(1126), a Validate right after
            // does not, a later Validate does, and done() ends the link so that Validate returns
            // no errors.
            sdk.link("two", () => throw new InvalidOperationException("never"));
            Assert.True(waitFor(() => apply(sdk, ApplyConfigurationAction.ApplyProperties, given).ContainsValue(retrying)));
            Assert.DoesNotContain(retrying, apply(sdk, ApplyConfigurationAction.ValidateProperties, given).Values);
            Assert.True(waitFor(() => apply(sdk, ApplyConfigurationAction.ValidateProperties, given).ContainsValue(retrying)));
            sdk.done();
            Assert.Empty(apply(sdk, ApplyConfigurationAction.ValidateProperties, given));

            var steps = 0;
            var updates = 0;
            sdk.apply(() => steps++, () => updates++);
            // With the required address empty, cRequired is reported and the registered steps do
            // not run.
            Assert.Equal(CPLLCSDKExtensionBase.cRequired, apply(sdk, ApplyConfigurationAction.ApplyProperties, empty)["address"]);
            Assert.Equal(0, steps);
            // With the address given only the licence error remains, yet the value is stored and
            // the steps run once, so the licence error does not stop applying.
            Assert.Equal(new[] { cs(1115) }, apply(sdk, ApplyConfigurationAction.ApplyProperties, given).Keys);
            Assert.Equal(("10.0.0.9", 1), (sdk.Config.getString("address"), steps));
            var before = updates;
            // onUpdate runs the registered update action once.
            sdk.onUpdate();
            Assert.Equal(before + 1, updates);

            // Each of the four helpers puts its text on address, the one field declared, and the
            // four texts all differ.
            var texts = new[] { "ip", "user", "token", "url" }.Select(k => sdk.error(k)).ToList();
            Assert.All(texts, e => Assert.Equal("address", e.Keys.Single()));
            Assert.Equal(4, texts.Select(e => e["address"]).Distinct().Count());
        }
    }
}
