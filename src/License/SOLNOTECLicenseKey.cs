/*
 * Reads the control system's MAC and derives a license key from a DLL name and a MAC. getKey
 * hashes the two with MD5 and formats the hex digest as seven hyphen-separated groups of four; any
 * failure returns an empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	// License keys (28 hex in groups of 4 with hyphens)
	public static class SOLNOTECLicenseKey
	{
		// Driver interface
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		public static string MAC()
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.MAC");
			try
			{
				// Uses adapter 0 and uppercases the result, so keys derived from it do not depend
				// on the case of the reported address.
				return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, (short)0).ToUpperInvariant();
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseKey.MAC", e
				);
			}
			return String.Empty;
		}
		public static string getKey(string dll, string mac)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.getKey: " + dll);
			try
			{
				return format(hash(dll, mac));
			}
			catch (Exception e)
			{
				onException?.Invoke(
					"SOLNOTECLicenseKey.getKey", e
				);
			}
			return String.Empty;
		}
		private static string hash(string b, string s)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.hash: " + b);
			// Both inputs are uppercased and joined with '~' before hashing, so case differences
			// give the same key; a null input throws and getKey returns empty.
			string m = b.ToUpperInvariant() + '~' + s.ToUpperInvariant();
			Encoder e = Encoding.Unicode.GetEncoder();
			// Encoding.Unicode is UTF-16, two bytes per character, hence the buffer length.
			byte[] d = new byte[m.Length * 2];
			e.GetBytes(m.ToCharArray(), 0, m.Length, d, 0, true);
			using (
				MD5CryptoServiceProvider a = new MD5CryptoServiceProvider()
			)
			{
				byte[] h = a.ComputeHash(d);
				StringBuilder s2 = new StringBuilder();
				foreach (byte u in h)
				{
					s2.Append(u.ToString(@"X2"));
				}
				return s2.ToString();
			}
		}
		private static string format(string n)
		{
			onConsole?.Invoke("SOLNOTECLicenseKey.format");
			StringBuilder sb = new StringBuilder();
			// Only the first 28 of the 32 hex digits are used: 7 groups of 4 with hyphens between,
			// 34 characters in all.
			for (int i = 0; i < 28; i += 4)
			{
				int w; for (w = i; w < 4 + i; w++)
				{
					sb.Append(n[w]);
				}
				if (w == 28)
				{
					break;
				}
				sb.Append('-');
			}
			return sb.ToString();
		}
	}
}
