/*
 * Names, parses and manages the small files that record license entries and flags. An entry name
 * joins key, sku, id, version and bundle with the separator, and fileKey, fileId and fileVersion
 * clean the key, id and version first. parse splits such a name back into a SkuKey. Other members
 * create, delete, list and test for files in a folder, and read the driver version and
 * LicenseRequired setting from the assembly's embedded AssemblyInfo.cs source. Failures go to
 * onException and are replaced by an empty or false result rather than thrown.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	// License file support
	public static class SOLNOTECLicenseFiles
	{
		// Driver interface
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		// Encoding and resource parsing
		private const string kMatchAnyFile = "*";
		private const char kSep = SOLNOTECLicensePaths.cSep;
		private const string kAssemblyInfo = ".Properties.AssemblyInfo.cs";
		private const string kDriverVersionPattern = @"AssemblyInformationalVersion\(\s*""([^""]*)""\s*\)";
		private const string kLicenseRequiredPattern = @"LicenseRequired\s*[=:]\s*""?(true|false)";
		private const string kTrue = "true";

		public static void ensureDirs()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
			try
			{
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cToolkit);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
				SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.ensureDirs", e
				);
			}
		}
		public static void clearFolder(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder: " + folder);
			try
			{
				foreach (string n in SOLNOTECFile.List(folder, kMatchAnyFile))
				{
					// delete catches its own errors, so one file that cannot be removed does not
					// stop the rest.
					delete(folder, n);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.clearFolder", e
				);
			}
		}
		public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.entryName: " + sku + " " + id + " " + version + " " + bundle);
			string k = fileKey(key), r = fileId(id), v = fileVersion(version);
			// Unknown bundle names are dropped rather than written into the name.
			string b = isBundle(bundle) ? bundle : String.Empty;
			// Trailing empty parts are left out but inner ones are kept, e.g. key "ab-12", sku
			// "X", no id and version "1.2" give "AB-12~X~~1.2". The sku is inserted as given.
			if (b != String.Empty)
			{
				return k + kSep + sku + kSep + r + kSep + v + kSep + b;
			}
			if (v != String.Empty)
			{
				return k + kSep + sku + kSep + r + kSep + v;
			}
			if (r != String.Empty)
			{
				return k + kSep + sku + kSep + r;
			}
			return k + kSep + sku;
		}
		public static string fileVersion(string version)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
			string r = String.Empty;
			string s = (version ?? String.Empty).Trim();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				// The result is capped at 16 characters, and only digits and dots are kept, e.g. "
				// v1.2.3-rc " gives "1.2.3".
				if (r.Length == 16)
				{
					break;
				}
				if ((c == '.') || (c >= '0' && c <= '9'))
				{
					r += c.ToString();
				}
			}
			return r;
		}
		public static string fileId(string id)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
			string r = String.Empty;
			string s = (id ?? String.Empty).Trim();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				// Capped at 32 ASCII letters and digits, e.g. "AB:cd-01" gives "ABcd01".
				if (r.Length == 32)
				{
					break;
				}
				if (
					(c >= '0' && c <= '9') ||
					(c >= 'A' && c <= 'Z') ||
					(c >= 'a' && c <= 'z')
				)
				{
					r += c.ToString();
				}
			}
			return r;
		}
		public static string fileKey(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
			string s = (key ?? String.Empty).Trim().ToUpper();
			// Keys longer than 64 characters, or holding anything but hyphens and hex digits,
			// become cBadKey; a null or empty key passes as an empty string.
			if (s.Length > 64)
			{
				return SOLNOTECLicensePaths.cBadKey;
			}
			foreach (char c in s)
			{
				if ((c != '-') && (c < '0' || c > '9') && (c < 'A' || c > 'F'))
				{
					return SOLNOTECLicensePaths.cBadKey;
				}
			}
			return s;
		}
		public static string freeName(string sku, string id = "", string version = "")
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.freeName: " + sku + " " + id + " " + version);
			// With an empty key, entryName returns a name starting with the separator, e.g. "~X",
			// so prefixing cFreeKey fills the key slot: "FREE~X".
			return SOLNOTECLicensePaths.cFreeKey + entryName(sku, String.Empty, id, version, String.Empty);
		}
		public static bool isFree(SkuKey sk)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isFree: " + sk.sku);
			// Non-entry names have an empty key, so only names that parsed as entries can be free.
			return sk.isEntry && String.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
		}
		public static string siteName(string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
			return entryName(SOLNOTECLicensePaths.cSiteSku, key, String.Empty, String.Empty, String.Empty);
		}
		public static bool isBundle(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle: " + bundle);
			// Exact, case-sensitive match against cBundles.
			return (!String.IsNullOrEmpty(bundle)) && (Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0);
		}
		public static string bundleSku(string bundle)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku: " + bundle);
			if (!isBundle(bundle)) return String.Empty;
			return SOLNOTECLicensePaths.cBundlePrefix + bundle;
		}
		public static string bundleOfSku(string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku: " + sku);
			foreach (string b in SOLNOTECLicensePaths.cBundles)
			{
				// Inverse of bundleSku: returns the bundle whose prefixed sku equals sku, or
				// empty.
				if (String.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + b, StringComparison.Ordinal))
				{
					return b;
				}
			}
			return String.Empty;
		}
		public static string bundleName(string bundle, string key)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName: " + bundle);
			// An unknown bundle gives an empty sku, so the name is just the key plus the
			// separator.
			return entryName(bundleSku(bundle), key);
		}
		public static void writeFlag(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag: " + folder + " " + name);
			createFile(folder, name);
		}
		private static void createFile(string b, string n)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.createFile: " + b + " " + n);
			try
			{
				// An existing file is left as it is; a new one is written with empty content.
				if (SOLNOTECFile.Exists(b, n))
				{
					return;
				}
				SOLNOTECFile.WriteAtomic(b, n, String.Empty);
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.createFile", e
				);
			}
		}
		public static void delete(string folder, string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.delete: " + folder + " " + name);
			try
			{
				SOLNOTECFile.Delete(folder, name);
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.delete", e
				);
			}
		}
		public static SkuKey parse(string name)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.parse: " + name);
			string[] p = (name ?? String.Empty).Split(new char[] { kSep });
			// Names with two to five parts are entries: key, sku, then optional id, version and
			// bundle in that order. Any other count, including a name with no separator, becomes a
			// non-entry whose sku is the whole name.
			var e = (p.Length >= 2) && (p.Length <= 5);
			SkuKey r = new SkuKey()
			{
				sku = e ? p[1] : (name ?? String.Empty),
				key = e ? p[0] : String.Empty,
				id = ((e) && (p.Length >= 3)) ? p[2] : String.Empty,
				version = ((e) && (p.Length >= 4)) ? p[3] : String.Empty,
				bundle = ((e) && (p.Length == 5)) ? p[4] : String.Empty,
				isEntry = e
			};
			return r;
		}
		public static List<SkuKey> list(string folder)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.list: " + folder);
			List<SkuKey> r = new List<SkuKey>();
			try
			{
				// A failure part way through keeps the entries already read in the returned list.
				foreach (string n in SOLNOTECFile.List(folder, kMatchAnyFile))
				{
					r.Add(parse(n));
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.list", e
				);
			}
			return r;
		}
		public static string driverVersion(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
			// The version comes from the AssemblyInformationalVersion attribute text in the
			// embedded source, or is empty when absent.
			Match m = Regex.Match(resource(assembly), kDriverVersionPattern);
			if (!m.Success)
			{
				return String.Empty;
			}
			return m.Groups[1].Value;
		}
		public static bool? licenseRequired(Assembly assembly)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
			Match m = Regex.Match(resource(assembly), kLicenseRequiredPattern, RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				// null means the source has no LicenseRequired setting, as distinct from an
				// explicit false.
				return null;
			}
			return String.Equals(m.Groups[1].Value, kTrue, StringComparison.OrdinalIgnoreCase);
		}
		private static string resource(Assembly b)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.resource");
			try
			{
				// The resource is found by a name ending, case-insensitively, with the assembly
				// name plus ".Properties.AssemblyInfo.cs"; the first match is read whole.
				string k = b.GetName().Name + kAssemblyInfo;
				foreach (string n in b.GetManifestResourceNames())
				{
					if (n.EndsWith(k, StringComparison.OrdinalIgnoreCase))
					{
						using (Stream s = b.GetManifestResourceStream(n))
						using (StreamReader sr = new StreamReader(s))
						{
							return sr.ReadToEnd();
						}
					}
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.resource", e
				);
			}
			return String.Empty;
		}
		public static bool isDevelopment()
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
			try
			{
				// Development mode is the presence of a marker file in the root folder.
				return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment);
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.isDevelopment", e
				);
			}
			return false;
		}
		public static bool flagExists(string folder, string sku)
		{
			onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists: " + folder + " " + sku);
			try
			{
				if (SOLNOTECFile.Exists(folder, sku))
				{
					return true;
				}
				// An ALL file in the folder sets the flag for every sku.
				if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
				{
					return true;
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseFiles.flagExists", e
				);
			}
			return false;
		}
	}
}
