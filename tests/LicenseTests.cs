/*
 * Exercises the licensing helpers: how entry names are built and parsed, flag files in folders,
 * the version and license data in an assembly, key derivation, the control system's version reply,
 * and the debug switch. Several tests change process-wide state such as environment variables,
 * Console output, private static fields and files in the shared license folders. The assembly
 * attribute therefore runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
	public class LicenseTests
	{
		private static readonly Assembly driver = typeof(SOLNOTECNanoleaf).Assembly;

		[Fact]
		public void EntryNamesJoinCleanedParts()
		{
			// The trimmed, upper-cased key comes first, then the SKU, joined by '~'.
			Assert.Equal("AB-12~SKU", SOLNOTECLicenseFiles.entryName("SKU", " ab-12 "));
			// The id drops '-' and spaces, and the version keeps only its digits and dots.
			Assert.Equal("AB~SKU~id7~1.2", SOLNOTECLicenseFiles.entryName("SKU", "ab", "i-d 7", "v1.2b"));
			// A SOLNOTEC bundle is kept even with an empty id and version. Any other bundle is
			// dropped together with the trailing empty parts.
			Assert.Equal("AB~SKU~~~SOLNOTEC", SOLNOTECLicenseFiles.entryName("SKU", "ab", "", "", "SOLNOTEC"));
			Assert.Equal("AB~SKU", SOLNOTECLicenseFiles.entryName("SKU", "ab", "", "", "Other"));
			// A non-hex or 65-character key becomes INVALID; ids are cut to 32 characters and
			// versions to 16.
			Assert.Equal("INVALID", SOLNOTECLicenseFiles.fileKey("12G4"));
			Assert.Equal("INVALID", SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
			Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('x', 40)).Length);
			Assert.Equal(16, SOLNOTECLicenseFiles.fileVersion(new string('9', 20)).Length);
			Assert.Equal("FREE~SKU~id", SOLNOTECLicenseFiles.freeName("SKU", "id"));
			Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("ab"));
			Assert.Equal("AB~SOLNOTEC.SOLNOTEC.SOLNOTEC", SOLNOTECLicenseFiles.bundleName("SOLNOTEC", "ab"));
		}

		[Fact]
		public void ParseReadsTwoToFivePartsAndPlainNames()
		{
			// The first part is the key and the second the SKU. A name without '~' is not an entry
			// and keeps its whole text as the SKU, and six parts are too many.
			var two = SOLNOTECLicenseFiles.parse("K~SKU");
			Assert.True(two.isEntry);
			Assert.Equal(("SKU", "K", ""), (two.sku, two.key, two.id));
			var five = SOLNOTECLicenseFiles.parse("K~SKU~ID~1.0~B");
			Assert.Equal(("ID", "1.0", "B"), (five.id, five.version, five.bundle));
			var plain = SOLNOTECLicenseFiles.parse("readme");
			Assert.False(plain.isEntry);
			Assert.Equal(("readme", ""), (plain.sku, plain.key));
			Assert.False(SOLNOTECLicenseFiles.parse("a~b~c~d~e~f").isEntry);
			// Only a name built by freeName counts as free.
			Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("SKU"))));
			Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE")));
			Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("AB~SKU")));
		}

		[Fact]
		public void FoldersHoldFlagsAndEntries()
		{
			SOLNOTECLicenseFiles.ensureDirs();
			Assert.True(Directory.Exists(SOLNOTECLicensePaths.cExtensions) && Directory.Exists(SOLNOTECLicensePaths.cDebug));
			// A fresh temp folder keeps this test's flags apart from real ones.
			string folder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			SOLNOTECLicenseFiles.writeFlag(folder, "K~SKU~ID");
			Assert.Equal("SKU", SOLNOTECLicenseFiles.list(folder).Single().sku);
			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "K~SKU~ID"));
			Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "other"));
			// A cAll flag makes flagExists true for any name until it is deleted.
			SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "other"));
			SOLNOTECLicenseFiles.delete(folder, SOLNOTECLicensePaths.cAll);
			Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "other"));
			SOLNOTECLicenseFiles.clearFolder(folder);
			Assert.Empty(SOLNOTECLicenseFiles.list(folder));
			Directory.Delete(folder);

			// Expects no development flag to be left in cRoot, and deletes the one it writes.
			Assert.False(SOLNOTECLicenseFiles.isDevelopment());
			SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
			Assert.True(SOLNOTECLicenseFiles.isDevelopment());
			SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
		}

		[Fact]
		public void DriverVersionAndLicenseComeFromTheEmbeddedAssemblyInfo()
		{
			// An assembly without the embedded information gives an empty version and null.
			Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
			Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));
			Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
			Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
		}

		[Fact]
		public void KeysAreSevenHexGroupsOfTheDllAndMac()
		{
			// Case is ignored in both the DLL name and the MAC, but one changed MAC digit changes
			// the key.
			string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.dll", "00:10:7f:aa:bb:cc");
			Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
			Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.DLL", "00:10:7F:AA:BB:CC"));
			Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("SOLNOTEC.dll", "00:10:7f:aa:bb:cd"));
			Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2})+$", SOLNOTECLicenseKey.MAC());
		}

		[Fact]
		public void HomeVersionReadsTheVersionReply()
		{
			Action<string> reply = text =>
			{
				Environment.SetEnvironmentVariable(CrestronConsole.replyPrefix + "VERSION", text);
				typeof(SOLNOTECHomeVersion).GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, string.Empty);
				typeof(SOLNOTECHomeVersion).GetField("attempts", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
			};
			// With no reply the version is empty, and atLeast is true only when its third argument
			// is true.
			reply(null);
			Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
			Assert.True(SOLNOTECHomeVersion.atLeast(2, 0, true));
			Assert.False(SOLNOTECHomeVersion.atLeast(2, 0));
			// The version comes from the bracketed v2.8001.00039 with its v removed.
			reply("CP4 Cntrl Eng [v2.8001.00039 (Sep 01 2025)]\r\nFirmware Version: 2.8001.00039");
			Assert.Equal("2.8001.00039", SOLNOTECHomeVersion.version());
			Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
			Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
			reply("Current Version: v1.5");
			Assert.Equal("1.5", SOLNOTECHomeVersion.version());
			Assert.False(SOLNOTECHomeVersion.atLeast(1, 6));
			reply(null);
		}

		[Fact]
		public void DebugSwitchTracesWhenOnOrWhenAFlagAppears()
		{
			var console = new StringWriter();
			// Captures standard output so the trace lines can be searched at the end.
			Console.SetOut(console);
			using (var on = new SOLNOTECDebugSwitch(driver, "Module", true))
			{
				on.Log("first");
				Assert.True(on.isOn);
			}
			// Both the driver's own name, shown as SOLNOTEC by the last checks, and cAll (ALL)
			// must turn a switch on.
			foreach (string name in new[] { driver.GetName().Name, SOLNOTECLicensePaths.cAll })
			{
				using (var off = new SOLNOTECDebugSwitch(driver, "Module", false))
				{
					bool changed = false;
					off.onChanged = n => changed = n;
					off.Start();
					off.Log("hidden");
					Assert.False(off.isOn);
					SOLNOTECLicenseFiles.ensureDirs();
					SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, name);
					// Waits up to 50 × 100 ms = 5 s for onChanged.
					for (int i = 0; i < 50 && !changed; i++) Thread.Sleep(100);
					// Deletes the flag before asserting so a failure does not leave tracing on.
					SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, name);
					Assert.True(changed && off.isOn);
					off.Log("second " + name);
				}
			}
			Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
			string text = console.ToString();
			Assert.Contains("Module first", text);
			Assert.DoesNotContain("hidden", text);
			Assert.Contains("Module 1.0.0 Trace issue set to on", text);
			Assert.Contains("Module second SOLNOTEC", text);
			Assert.Contains("Module second ALL", text);
		}
	}
}
