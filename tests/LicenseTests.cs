/*
 * Exercises the licensing support code: how SOLNOTECLicenseFiles builds, parses, writes, lists and
 * deletes flag names, how a key is derived from the machine's MAC address, how the Home OS version
 * is read from a console answer, AES-ECB round trips, LicenseKey refusing wrong keys and stray
 * flag files, and SOLNOTECDebugSwitch following its flag file. Several tests write into the shared
 * cRoot, cExtensions and cForce folders. Each one removes what it wrote in a finally block so that
 * no leftover file changes another test's outcome.
 */
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SOLNOTEC.Tests.Helpers;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// A well-formed key of seven four-character hex groups, reused as the expected key part of
        /// built names; its lowercase form is passed below to show that entryName upper-cases keys.
        /// </summary>
        const string cKey = "0123-4567-89AB-CDEF-0123-4567-89AB";

        [Fact]
        public void LicenceFilesNameParseListAndDelete()
        {
            var dir = folder();
            // entryName normalises each field before joining them with '~': the key is
            // upper-cased, 'id-42!' loses its '-' and '!' to become 'id42', the leading 'v' is
            // dropped from the version, and the bundle comes last.
            var entry = SOLNOTECLicenseFiles.entryName("Sku.One", cKey.ToLower(), "id-42!", "v1.0.45", SOLNOTECLicensePaths.cToolkit);
            Assert.Equal($"{cKey}~Sku.One~id42~1.0.45~Toolkit", entry);
            // A blank key yields the NO-KEY marker and a key not in the grouped form yields
            // INVALID-KEY; in both cases only the sku follows.
            Assert.Equal("NO-KEY~Sku.One", SOLNOTECLicenseFiles.entryName("Sku.One", " "));
            Assert.Equal("INVALID-KEY~Sku.One", SOLNOTECLicenseFiles.entryName("Sku.One", "XYZ"));
            Assert.Equal("FREE~Sku.Two~abc", SOLNOTECLicenseFiles.freeName("Sku.Two", "abc"));
            Assert.Equal($"{cKey}~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName(cKey));
            Assert.Equal($"{cKey}~SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleName("Toolkit", cKey));
            // For a name that is not a known bundle, only the '~' right after the key is checked,
            // not what follows it.
            Assert.Equal("~", SOLNOTECLicenseFiles.bundleName("Other", cKey).Substring(cKey.Length, 1));
            Assert.True(SOLNOTECLicenseFiles.isBundle("Toolkit"));
            Assert.False(SOLNOTECLicenseFiles.isBundle(""));
            // bundleSku and bundleOfSku undo each other for a known bundle, while an ordinary sku
            // maps to an empty bundle.
            Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku("Toolkit")));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleOfSku("Sku.One"));
            // fileId caps an over-long id: 40 characters in, 32 out.
            Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('a', 40)).Length);
            // fileVersion trims the spaces, drops the 'v' and cuts the '-beta' suffix, so '
            // v1.2.3-beta ' gives '1.2.3'.
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.fileVersion(" v1.2.3-beta "));
            // A 65-character key gives cBadKey instead of being shortened.
            Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));

            var parsed = SOLNOTECLicenseFiles.parse(entry);
            Assert.True(parsed.isEntry);
            Assert.Equal((cKey, "Sku.One", "id42", "1.0.45", "Toolkit"), (parsed.key, parsed.sku, parsed.id, parsed.version, parsed.bundle));
            // The NO-KEY marker parses to an empty key, not to the marker text.
            Assert.Equal("", SOLNOTECLicenseFiles.parse("NO-KEY~Sku.One").key);
            // A name without '~' is not an entry.
            Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("Sku.Two"))));
            Assert.False(SOLNOTECLicenseFiles.isFree(parsed));

            SOLNOTECLicenseFiles.writeFlag(dir, entry);
            SOLNOTECLicenseFiles.writeFlag(dir, "FREE~Sku.Two");
            // The ordinal sort makes the comparison independent of the order in which files are
            // listed.
            Assert.Equal(new[] { cKey, "FREE" }, SOLNOTECLicenseFiles.list(dir).Select(s => s.key).OrderBy(k => k, StringComparer.Ordinal));
            SOLNOTECLicenseFiles.delete(dir, entry);
            // delete removes one flag, clearFolder removes the rest, and listing a folder that
            // does not exist gives an empty result instead of throwing.
            Assert.Single(SOLNOTECLicenseFiles.list(dir));
            SOLNOTECLicenseFiles.clearFolder(dir);
            Assert.Empty(SOLNOTECLicenseFiles.list(dir));
            Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(dir, "missing")));

            var library = typeof(LicenseKey).Assembly;
            // The library assembly reports version 1.0.0 and requires a license, while the test
            // assembly yields null, not false.
            Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(library));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(library));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));

            Assert.False(SOLNOTECLicenseFiles.flagExists(dir, "Sku.One"));
            // A file named 'debug' makes flagExists true for Sku.One, although no flag names that
            // sku.
            SOLNOTECLicenseFiles.writeFlag(dir, "debug");
            Assert.True(SOLNOTECLicenseFiles.flagExists(dir, "Sku.One"));

            // isDevelopment reads a flag file in the shared root, so the file is deleted in
            // finally even when the assertion fails.
            var development = Path.Combine(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            try { Assert.True(SOLNOTECLicenseFiles.isDevelopment()); }
            finally { File.Delete(development); }
        }

        [Fact]
        public void KeyIsSevenGroupsOfFourForThisMachine()
        {
            // MAC returns the address of Ethernet adapter 0 in upper case, as six colon-separated
            // hex pairs.
            var mac = SOLNOTECLicenseKey.MAC();
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", mac);
            Assert.Equal(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant(), mac);

            // getKey gives seven hex groups, ignores the case of the sku and changes when only the
            // last byte of the MAC changes.
            var key = SOLNOTECLicenseKey.getKey("Made.Up.Sku", "00:11:22:33:44:55");
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){6}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("made.up.sku", "00:11:22:33:44:55"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("Made.Up.Sku", "00:11:22:33:44:56"));
        }

        [Fact]
        public void HomeVersionParsesTheConsoleAnswer()
        {
            // With no console answer the version is empty, and atLeast(4, 0, true) still returns
            // true.
            CrestronConsole.answer = null;
            Assert.True(SOLNOTECHomeVersion.atLeast(4, 0, true));
            Assert.Equal("", SOLNOTECHomeVersion.version());

            // The stub answers only the exact command 'version -v'. version extracts '4.17' from
            // the banner, and atLeast compares the major number first, so 3.90 counts as lower
            // despite its larger minor number.
            CrestronConsole.answer = command => command == "version -v" ? "Home OS v4.17 build 3442 Rev.A (c) Crestron Electronics, Inc." : null;
            try
            {
                Assert.Equal("4.17", SOLNOTECHomeVersion.version());
                Assert.True(SOLNOTECHomeVersion.atLeast(4, 17));
                Assert.True(SOLNOTECHomeVersion.atLeast(3, 90));
                Assert.False(SOLNOTECHomeVersion.atLeast(4, 18, true));
                Assert.False(SOLNOTECHomeVersion.atLeast(5, 0));
            }
            finally { CrestronConsole.answer = null; }
        }

        [Fact]
        public void AesRoundTrips()
        {
            // A 16-byte key and 40 bytes of data, which is not a whole number of 16-byte blocks,
            // so the default call must pad.
            var key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var data = Enumerable.Range(0, 40).Select(i => (byte)(i * 7)).ToArray();

            Assert.Equal(data, SOLNOTECAesEcb.decrypt(key, SOLNOTECAesEcb.encrypt(key, data)));
            var block = data.Take(32).ToArray();
            // Passing false turns padding off, so 32 bytes stay 32; the input is already two whole
            // blocks.
            var plain = SOLNOTECAesEcb.encrypt(key, block, false);
            Assert.Equal(32, plain.Length);
            Assert.Equal(block, SOLNOTECAesEcb.decrypt(key, plain, false));

            // The offset and count overloads encrypt bytes 4 to 23, then decrypt the result from
            // offset 3 of a buffer with three leading filler bytes.
            var part = SOLNOTECAesEcb.encrypt(key, data, 4, 20);
            Assert.Equal(data.Skip(4).Take(20), SOLNOTECAesEcb.decrypt(key, new byte[3].Concat(part).ToArray(), 3, part.Length));

            var one = new byte[16];
            // ECB encrypts each block on its own, so the raw encryptor applied to the first 16
            // bytes matches the first block of the unpadded result.
            SOLNOTECAesEcb.encryptor(key).TransformBlock(block, 0, 16, one, 0);
            Assert.Equal(plain.Take(16), one);
        }

        [Fact]
        public void WrongKeysFilesAndFlagsLicenseNothing()
        {
            // Counts onLicensed calls; it must stay at zero.
            var raised = 0;
            // Sets up several ways a license might be granted: flags for a wrong key and a free
            // entry in cExtensions, the development flag in the root and a force flag for the sku.
            var entry = SOLNOTECLicenseFiles.entryName("SOLNOTEC.Test.Sku", "ABCD-ABCD-ABCD-ABCD-ABCD-ABCD-ABCD");
            var free = SOLNOTECLicenseFiles.freeName("SOLNOTEC.Test.Sku");
            SOLNOTECLicenseFiles.ensureDirs();
            foreach (var name in new[] { entry, free })
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, name);
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cForce, "SOLNOTEC.Test.Sku");
            try
            {
                using var license = new LicenseKey(typeof(LicenseKey).Assembly, 7200);
                license.onLicensed = () => raised++;
                license.setID("SOLNOTEC.Test.Sku");
                license.setBundle(SOLNOTECLicensePaths.cToolkit);
                Assert.False(license.isLicensed);

                // Each candidate is applied with both flags true: a well-formed but wrong key,
                // free text, an empty string, null and the FREE marker.
                foreach (var key in new[] { "ABCD-ABCD-ABCD-ABCD-ABCD-ABCD-ABCD", "not a key", "", null, "FREE" })
                    license.applyKey(true, true, key);
                license.applyKey(false, false, null);

                Assert.False(license.isLicensed);
                Assert.Equal(0, raised);
                // Applying the keys leaves both flag files written above in place.
                Assert.Equal(2, SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Count(s => s.sku == "SOLNOTEC.Test.Sku"));
            }
            finally
            {
                // The cleanup runs after the license is disposed at the end of the try block.
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, entry);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, free);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cForce, "SOLNOTEC.Test.Sku");
            }
        }

        [Fact]
        public void DebugSwitchFollowsItsFlagFileAndTheHost()
        {
            var library = typeof(LicenseKey).Assembly;
            // The debug flag is a file in cRoot, imported statically from Helpers, named after the
            // library assembly.
            var flag = Path.Combine(cRoot, library.GetName().Name);
            // onChanged may fire on another thread, so the events go into a concurrent queue.
            var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
            Directory.CreateDirectory(cRoot);

            // console captures everything printed in the body, so the text checks after it see the
            // log.
            var printed = console(() =>
            {
                using var off = new SOLNOTECDebugSwitch(library, "weather", false);
                off.onChanged = changes.Enqueue;
                off.Start();
                Assert.False(off.isOn);
                off.Log("not shown");

                // Creating the flag turns the switch on within five seconds, and deleting it turns
                // it off again.
                File.WriteAllText(flag, "");
                try { Assert.True(waitFor(() => changes.Count == 1, 5)); }
                finally { File.Delete(flag); }
                off.Log("shown while on");
                Assert.True(waitFor(() => changes.Count == 2, 5));
                off.Log("not shown after");

                using var host = new SOLNOTECDebugSwitch(library, "weather", false);
                // alsoOn turns the switch on without any flag file, and isOn is already true right
                // after Start.
                host.alsoOn = () => true;
                host.Start();
                Assert.True(host.isOn);
            });

            // Exactly one on event and one off event, in that order. Log lines carry the 'weather'
            // prefix, and the on and off messages include the library version.
            Assert.Equal(new[] { true, false }, changes);
            Assert.Contains("weather shown while on", printed);
            Assert.DoesNotContain("not shown", printed);
            Assert.Contains("weather v1.0.0 debug on", printed);
            Assert.Contains("weather v1.0.0 debug off", printed);
        }
    }
}
