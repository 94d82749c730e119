/*
 * Exercises the license helpers that a driver calls: composing and parsing '~'-separated entry
 * names, free and bundle names, flag files in a folder, the fixed control-system folders,
 * properties read from a driver assembly, and the Home version read from the console. The
 * constructor gives each test its own temporary folder and points the static onException hook at a
 * list, and Dispose clears both again. The Home version tests load a second copy of the driver
 * assembly so that its stored reads start empty, and they swap the static console handler,
 * restoring it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
	// src/License as a driver calls it.
	public class LicenseTests : IDisposable
	{
		/// <summary>
		/// A new GUID in "N" form (32 hex digits, no hyphens) keeps each test's folder apart from
		/// any other.
		/// </summary>
		private readonly String folder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));
		private readonly List<String> exceptions = new List<String>();

		public LicenseTests()
		{
			Directory.CreateDirectory(folder);
			// onException is static, so Dispose sets it back to null; this stays safe only while
			// test parallelization stays off for the assembly.
			SOLNOTECLicenseFiles.onException = (message, ex) => exceptions.Add(message);
		}

		public void Dispose()
		{
			SOLNOTECLicenseFiles.onException = null;
			Directory.Delete(folder, true);
		}

		[Fact]
		public void Names_compose_and_parse_back()
		{
			var name = SOLNOTECLicenseFiles.entryName("sku1", " ab-12 ", "u-1_x", "v1.2-b3", "lighting");
			// The key is trimmed and upper-cased, '-' and '_' drop out of the id, the version
			// keeps only digits and dots ("v1.2-b3" becomes "1.23"), and the key comes first.
			Assert.Equal("AB-12~sku1~u1x~1.23~lighting", name);
			var sk = SOLNOTECLicenseFiles.parse(name);
			Assert.Equal(new[] { "AB-12", "sku1", "u1x", "1.23", "lighting" }, new[] { sk.key, sk.sku, sk.id, sk.version, sk.bundle });
			Assert.True(sk.isEntry);

			// An empty key is written as NOKEY and parsed back to "", and trailing empty fields
			// are left off the name.
			Assert.Equal("NOKEY~sku1", SOLNOTECLicenseFiles.entryName("sku1", ""));
			Assert.Equal("", SOLNOTECLicenseFiles.parse("NOKEY~sku1").key);
			// An empty id still keeps its slot here because a version follows it.
			Assert.Equal("INVALID~sku1~~1.2", SOLNOTECLicenseFiles.entryName("sku1", "xyz", "", "1.2"));
			// A 65-character key is rejected as INVALID, and a bundle that isBundle does not
			// accept is left off the name.
			Assert.Equal("INVALID~sku1", SOLNOTECLicenseFiles.entryName("sku1", new String('A', 65), "", "", "nobundle"));
			Assert.Equal("AB~loadAPI", SOLNOTECLicenseFiles.siteName("ab"));

			var plain = SOLNOTECLicenseFiles.parse("plain");
			Assert.False(plain.isEntry);
			Assert.Equal("plain", plain.sku);
			// A name without '~' is a plain sku, and six fields are one more than an entry can
			// have.
			Assert.False(SOLNOTECLicenseFiles.parse("a~b~c~d~e~f").isEntry);
		}

		[Fact]
		public void Free_and_bundle_names()
		{
			Assert.Equal("FREE~sku1~7~2.0", SOLNOTECLicenseFiles.freeName("sku1", "7", "2.0"));
			Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("sku1"))));
			// "FREE" alone is one field with no sku, so it does not count as free.
			Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE")));
			Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("sku1", "ab"))));

			var bundle = SOLNOTECLicensePaths.cBundles[0];
			Assert.True(SOLNOTECLicenseFiles.isBundle(bundle));
			Assert.False(SOLNOTECLicenseFiles.isBundle(""));
			Assert.Equal("bundle" + bundle, SOLNOTECLicenseFiles.bundleSku(bundle));
			Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("nobundle"));
			Assert.Equal(bundle, SOLNOTECLicenseFiles.bundleOfSku("bundle" + bundle));
			Assert.Equal("", SOLNOTECLicenseFiles.bundleOfSku(bundle));
			Assert.Equal("AB~bundle" + bundle, SOLNOTECLicenseFiles.bundleName(bundle, "ab"));
			// The empty id and version keep their slots so that the bundle stays in the fifth
			// field.
			Assert.Equal("AB~sku1~~~" + bundle, SOLNOTECLicenseFiles.entryName("sku1", "ab", "", "", bundle));
		}

		[Fact]
		public void Folder_entries_are_written_listed_and_deleted()
		{
			var entry = SOLNOTECLicenseFiles.entryName("sku1", "ab", "7");
			SOLNOTECLicenseFiles.writeFlag(folder, entry);
			Assert.Equal("", File.ReadAllText(Path.Combine(folder, entry)));
			File.WriteAllText(Path.Combine(folder, entry), "kept");
			// writeFlag only creates missing files and leaves the content of an existing file as
			// it was.
			SOLNOTECLicenseFiles.writeFlag(folder, entry);
			Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, entry)));

			SOLNOTECLicenseFiles.writeFlag(folder, "FREE~sku2");
			SOLNOTECLicenseFiles.writeFlag(folder, "sku3");
			// The plain "sku3" file is not an entry and does not show up in the list, and FREE
			// stays as the key here; the sort is there because directory order is not fixed.
			Assert.Equal(new[] { "sku1:AB:7", "sku2:FREE:" }, SOLNOTECLicenseFiles.list(folder).Select(k => $"{k.sku}:{k.key}:{k.id}").OrderBy(s => s));

			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "sku3"));
			Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "sku4"));
			SOLNOTECLicenseFiles.writeFlag(folder, "debug");
			// Once a "debug" file exists in the folder, flagExists answers true even for sku4,
			// which has no file.
			Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "sku4"));

			SOLNOTECLicenseFiles.delete(folder, "FREE~sku2");
			Assert.Single(SOLNOTECLicenseFiles.list(folder));
			SOLNOTECLicenseFiles.clearFolder(folder);
			Assert.Empty(SOLNOTECLicenseFiles.list(folder));
			// clearFolder removes only what list returns and leaves plain flag files in place.
			Assert.True(File.Exists(Path.Combine(folder, "sku3")));
			Assert.Empty(exceptions);

			Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(folder, "missing")));
			// A missing folder gives an empty list, and the failure is reported through
			// onException with this message.
			Assert.Equal(new[] { "Exception in list: " }, exceptions);
		}

		[Fact]
		public void Control_system_folders_and_development_flag()
		{
			SOLNOTECLicenseFiles.ensureDirs();
			// These are absolute paths, so the test touches the real filesystem of the machine it
			// runs on.
			Assert.True(new[] { "/user/license/", "/user/import/", "/user/debug/" }.All(Directory.Exists));

			File.Delete("/user/development");
			Assert.False(SOLNOTECLicenseFiles.isDevelopment());
			File.WriteAllText("/user/development", "");
			try
			{
				Assert.True(SOLNOTECLicenseFiles.isDevelopment());
			}
			finally
			{
				// The finally block removes the flag even when the assert fails, so later runs
				// start without development mode.
				File.Delete("/user/development");
			}
		}

		[Fact]
		public void Driver_properties_come_from_the_embedded_resource()
		{
			var driver = typeof(SOLNOTECTwinkly).Assembly;
			Assert.Equal("5.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
			Assert.Null(SOLNOTECLicenseFiles.licenseRequired(driver));
			// An assembly without the expected resource gives an empty version.
			Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
		}

		// SOLNOTECHomeVersion of a newly loaded driver assembly, whose reads start afresh
		private static Func<String, Object[], Object> FreshHomeVersion()
		{
			// A collectible load context loads the assembly file a second time, so the copy's
			// static state starts unset; its static methods are then called by reflection.
			var driver = new AssemblyLoadContext(null, true).LoadFromAssemblyPath(typeof(SOLNOTECHomeVersion).Assembly.Location);
			var type = driver.GetType(typeof(SOLNOTECHomeVersion).FullName);
			return (method, args) => type.GetMethod(method).Invoke(null, args);
		}

		[Fact]
		public void Home_version_is_read_from_the_console()
		{
			var commands = new List<String>();
			try
			{
				var failing = FreshHomeVersion();
				CrestronConsole.commandHandler = command => { commands.Add(command); return null; };
				// With no console answer, version is "" and atLeast returns its third argument as
				// the fallback.
				Assert.Equal("", failing("version", null));
				Assert.True((Boolean)failing("atLeast", new Object[] { 1, 0, true }));
				Assert.False((Boolean)failing("atLeast", new Object[] { 1, 0, false }));
				Assert.Equal(new[] { "version", "version", "version" }, commands);

				CrestronConsole.commandHandler = command => { commands.Add(command); return "Home Control for Apple Home version 3.14.2"; };
				Assert.Equal("", failing("version", null));
				// After the three failed tries, this copy does not ask the console again, and its
				// answer stays empty even though the handler now answers.
				Assert.Equal(3, commands.Count);

				var answered = FreshHomeVersion();
				Assert.Equal("3.14.2", answered("version", null));
				// The fresh copy asks only once for all three calls, parses "3.14.2", and compares
				// major then minor: 3.14 passes, 3.15 fails even with a true fallback, and 2.99
				// passes because 3 is above 2.
				Assert.True((Boolean)answered("atLeast", new Object[] { 3, 14, false }));
				Assert.False((Boolean)answered("atLeast", new Object[] { 3, 15, true }));
				Assert.True((Boolean)answered("atLeast", new Object[] { 2, 99, false }));
				Assert.Equal(4, commands.Count);
			}
			finally
			{
				CrestronConsole.commandHandler = null;
			}
		}
	}
}
