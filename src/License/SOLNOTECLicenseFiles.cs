using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	/// <summary>
	/// License and flag files in the KEY~SKU~ID~VERSION~BUNDLE name grammar,
	/// embedded driver version and license required resources.
	///
	/// @version 5.0.0
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		// debug events
		public static Action<String>			onConsole;
		public static Action<String, Exception>	onException;

		// ensure license, import and debug folders exist
		public static void ensureDirs()
		{
			onConsole?.Invoke("ensureDirs");

			try
			{
				SOLNOTECFile.EnsureDirectory("/user/license/");
				SOLNOTECFile.EnsureDirectory("/user/import/");
				SOLNOTECFile.EnsureDirectory("/user/debug/");
			}
			catch (Exception ex)
			{
				onException?.Invoke("ensureDirs", ex);
			}
		}

		/// <summary>
		/// Delete all entry files at a license folder
		/// </summary>
		public static void clearFolder(String folder)
		{
			onConsole?.Invoke("clearFolder: " + folder);

			try
			{
				foreach (var name in SOLNOTECFile.List(folder, "~"))
				{
					delete(folder, name);
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception in clearFolder: ", ex);
			}
		}

		/// <summary>
		/// Entry file name KEY~SKU~ID~VERSION~BUNDLE, trailing empty tokens dropped
		/// </summary>
		public static String entryName(String sku, String key, String id = "", String version = "", String bundle = "")
		{
			onConsole?.Invoke("entryName: " + sku + " - " + id + " - " + version + " - " + bundle);

			return composeName(fileKey(key), sku, id, version, bundle);
		}

		// grammar composition - KEY~SKU > KEY~SKU~ID > KEY~SKU~ID~VERSION > KEY~SKU~ID~VERSION~BUNDLE
		private static String composeName(String file, String sku, String id, String version, String bundle)
		{
			onConsole?.Invoke("composeName: " + sku + " - " + id + " - " + version + " - " + bundle);

			var name = $"{file}~{sku}";
			var unitId = fileId(id);
			var unitVersion = fileVersion(version);
			var unitBundle = isBundle(bundle) ? bundle : String.Empty;

			// Token positions stay fixed so parse reads them back, e.g. version "1.2" with empty
			// id -> "KEY~SKU~~1.2". A bundle forces both empty slots: "KEY~SKU~~~bundle".
			return (unitBundle != String.Empty)
				? $"{name}~{unitId}~{unitVersion}~{unitBundle}"
				: (unitVersion != String.Empty)
					? $"{name}~{unitId}~{unitVersion}"
					: (unitId != String.Empty) ? $"{name}~{unitId}" : name;
		}

		/// <summary>
		/// Version value - digits and dots only, at most 16 characters
		/// </summary>
		public static String fileVersion(String version)
		{
			onConsole?.Invoke("fileVersion");

			var out1 = String.Empty;
			var value = (version ?? String.Empty).Trim();
			for (var i = 0; i < value.Length; i++)
			{
				var c = value[i];
				// Other characters are dropped, not rejected, e.g. "v1.2-beta3" -> "1.23". The
				// length check runs before appending, so the cap is 16.
				if (out1.Length == 16)
				{
					break;
				}
				if (c == '.' || (c >= '0' && c <= '9'))
				{
					out1 += c.ToString();
				}
			}
			return out1;
		}

		/// <summary>
		/// Id value - digits and letters only, at most 32 characters
		/// </summary>
		public static String fileId(String id)
		{
			onConsole?.Invoke("fileId");

			var out1 = String.Empty;
			var value = (id ?? String.Empty).Trim();
			for (var i = 0; i < value.Length; i++)
			{
				var c = value[i];
				if (out1.Length == 32)
				{
					break;
				}
				// Only ASCII letters and digits are kept, e.g. "ab-12_C" -> "ab12C".
				if (c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z')
				{
					out1 += c.ToString();
				}
			}
			return out1;
		}

		/// <summary>
		/// Key value - upper case hex digits and dashes
		/// </summary>
		public static String fileKey(String key)
		{
			onConsole?.Invoke("fileKey");

			var value = (key ?? String.Empty).Trim().ToUpper();
			if (value == String.Empty)
			{
				// An empty key becomes "NOKEY", which parse reads back as an empty key.
				return "NOKEY";
			}
			if (value.Length > 64)
			{
				return "INVALID";
			}
			// Lowercase hex is accepted because the value was upper-cased, e.g. "ab-12" ->
			// "AB-12". Anything over 64 characters or with a non-hex character becomes "INVALID".
			foreach (var c in value)
			{
				if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
				{
					return "INVALID";
				}
			}
			return value;
		}

		// free driver license file
		public static String freeName(String sku, String id = "", String version = "")
		{
			onConsole?.Invoke("freeName: " + sku + " - " + id + " - " + version);

			// "FREE" is composed directly because fileKey would turn it into "INVALID" ('R' is not
			// a hex digit).
			return composeName("FREE", sku, id, version, String.Empty);
		}

		/// <summary>
		/// Free file - an entry with the free KEY
		/// </summary>
		public static Boolean isFree(SkuKey sk)
		{
			onConsole?.Invoke("isFree: " + sk.sku);

			return sk.isEntry && String.Equals(sk.key, "FREE", StringComparison.Ordinal);
		}

		// site license file for a given key
		public static String siteName(String key)
		{
			onConsole?.Invoke("siteName");

			return entryName("loadAPI", key);
		}

		// bundle token string match
		public static Boolean isBundle(String bundle)
		{
			onConsole?.Invoke("isBundle: " + bundle);

			// Null or empty is never a bundle token.
			return !String.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
		}

		// bundle SKU from bundle token string, empty when not a bundle token
		public static String bundleSku(String bundle)
		{
			onConsole?.Invoke("bundleSku: " + bundle);

			// Inverse of bundleOfSku: a token becomes "bundle" + token.
			return !isBundle(bundle) ? String.Empty : "bundle" + bundle;
		}

		// bundle token of a bundle SKU, empty when not a bundle SKU
		public static String bundleOfSku(String sku)
		{
			onConsole?.Invoke("bundleOfSku: " + sku);

			foreach (var bundle in SOLNOTECLicensePaths.cBundles)
			{
				if (String.Equals(sku, "bundle" + bundle, StringComparison.Ordinal))
				{
					return bundle;
				}
			}
			return String.Empty;
		}

		// bundle license file for a given key
		public static String bundleName(String bundle, String key)
		{
			onConsole?.Invoke("bundleName: " + bundle);

			return entryName(bundleSku(bundle), key);
		}

		// flag file support
		public static void writeFlag(String folder, String name)
		{
			onConsole?.Invoke("writeFlag: " + folder + " - " + name);

			writeEntry(folder, name);
		}

		// support for entry and flag file - written with empty content when missing
		private static void writeEntry(String folder, String name)
		{
			onConsole?.Invoke($"writeEntry: {folder} - {name}");

			try
			{
				// An existing file is left as it is; its content is not reset.
				if (SOLNOTECFile.Exists(folder, name))
				{
					return;
				}
				SOLNOTECFile.WriteAtomic(folder, name, String.Empty);
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception in writeEntry: ", ex);
			}
		}

		// delete file
		public static void delete(String folder, String name)
		{
			onConsole?.Invoke($"delete: {folder} - {name}");

			try
			{
				SOLNOTECFile.Delete(folder, name);
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception in delete: ", ex);
			}
		}

		// parse file name into its tokens
		public static SkuKey parse(String name)
		{
			onConsole?.Invoke("parse: " + name);

			var tokens = (name ?? String.Empty).Split('~');
			// Only 2 to 5 tokens make an entry, e.g. "A~B" -> key A, sku B. Any other name, e.g.
			// "plain", becomes the sku with isEntry false.
			var onentry = tokens.Length >= 2 && tokens.Length <= 5;

			return new SkuKey
			{
				key = onentry && tokens[0] != "NOKEY" ? tokens[0] : String.Empty,
				sku = onentry ? tokens[1] : (name ?? String.Empty),
				id = onentry && tokens.Length >= 3 ? tokens[2] : String.Empty,
				version = onentry && tokens.Length >= 4 ? tokens[3] : String.Empty,
				bundle = onentry && tokens.Length == 5 ? tokens[4] : String.Empty,
				isEntry = onentry
			};
		}

		// list parsed entry file names of a folder
		public static List<SkuKey> list(String folder)
		{
			onConsole?.Invoke("list: " + folder);

			var result = new List<SkuKey>();
			try
			{
				foreach (var name in SOLNOTECFile.List(folder, "~"))
				{
					result.Add(parse(name));
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception in list: ", ex);
			}
			return result;
		}

		// driver version from the embedded driver properties resource, empty when absent
		public static String driverVersion(Assembly assembly)
		{
			onConsole?.Invoke("driverVersion");

			// The value runs to the end of the line, e.g. "driverVersion: 1.0.3" -> "1.0.3".
			var m = Regex.Match(driverResource(assembly), "driverVersion:\\s*([^\\r\\n]+)");
			return m.Success ? m.Groups[1].Value : String.Empty;
		}

		/// <summary>
		/// True when the embedded driver properties require a license,
		/// null when the property is absent
		/// </summary>
		public static Boolean? licenseRequired(Assembly assembly)
		{
			onConsole?.Invoke("licenseRequired");

			var m = Regex.Match(driverResource(assembly), "licenseRequired:\\s*(\\S+)", RegexOptions.IgnoreCase);
			// "true" in any case gives true, any other value false, and a missing property null.
			return m.Success ? (Boolean?)String.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase) : null;
		}

		// content of the embedded '.driver.props' resource, read only
		private static String driverResource(Assembly assembly)
		{
			onConsole?.Invoke("driverResource");

			try
			{
				// Matched by suffix since manifest resource names may carry a folder prefix; the
				// first match wins.
				var resource = assembly.GetName().Name + ".driver.props";
				foreach (var name in assembly.GetManifestResourceNames())
				{
					if (!name.EndsWith(resource, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					using (var stream = assembly.GetManifestResourceStream(name))
					using (var reader = new StreamReader(stream))
					{
						return reader.ReadToEnd();
					}
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("driverResource", ex);
			}
			return String.Empty;
		}

		// ---------------------------- flags ----------------------------

		// development flag present
		public static Boolean isDevelopment()
		{
			onConsole?.Invoke("isDevelopment");

			try
			{
				return SOLNOTECFile.Exists("/user/", "development");
			}
			catch (Exception ex)
			{
				onException?.Invoke("isDevelopment", ex);
			}
			return false;
		}

		// watch flag sku or debug
		public static Boolean flagExists(String folder, String sku)
		{
			onConsole?.Invoke("flagExists: " + folder + " - " + sku);

			try
			{
				if (SOLNOTECFile.Exists(folder, sku))
				{
					return true;
				}
				// The generic "debug" flag counts for every sku.
				if (SOLNOTECFile.Exists(folder, "debug"))
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				onException?.Invoke("Exception in flagExists: ", ex);
			}
			return false;
		}
	}
}
