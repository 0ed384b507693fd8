/*
 * Reads the control system version by sending the console command "version", then caches the text
 * and its major and minor numbers. reload is retried on later calls until it succeeds or has made
 * three attempts, after which the version stays unknown. All access to the cached fields happens
 * under one lock.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
	// Control system Home OS version checker
	public static class SOLNOTECHomeVersion
	{
		// Driver interface
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		private static readonly object sync = new object();
		private static string current = String.Empty;
		private static int major, minor, attempts;
		public static string version()
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.version");
			lock (sync)
			{
				reload();
				return current;
			}
		}

		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(String.Format(
				"SOLNOTECHomeVersion.atLeast {0}.{1}",
				major, minor
			));
			lock (sync)
			{
				reload();
				if (current == String.Empty)
				{
					// An unknown version returns the caller's default instead of guessing.
					return unknown;
				}
				// An equal major passes when the minor is equal or higher; e.g. a cached 2.8
				// against (2,7) or (2,8) is true, against (3,0) false.
				return (
					(SOLNOTECHomeVersion.major > major) ||
					(
						(SOLNOTECHomeVersion.major == major) &&
						!(SOLNOTECHomeVersion.minor < minor)
					)
				);
			}
		}
		private static void reload()
		{
			if ((current != String.Empty) || (attempts >= 3))
			{
				return;
			}
			// Counted before the command runs, so failed parses and exceptions both use up an
			// attempt.
			attempts++;
			onConsole?.Invoke(String.Format(
				"SOLNOTECHomeVersion.reload {0}",
				attempts
			));
			try
			{
				string reply = String.Empty;
				bool sent = CrestronConsole.SendControlSystemCommand("version", ref reply);
				Match match = parse(reply);
				onConsole?.Invoke(String.Format(
					"SOLNOTECHomeVersion.reload: SendControlSystemCommand {0} ({1})",
					sent, match.Success
				));
				if (!match.Success)
				{
					return;
				}
				major = Int32.Parse(match.Groups[2].Value);
				minor = Int32.Parse(match.Groups[3].Value);
				current = match.Groups[1].Value;
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECHomeVersion.reload", e);
			}
		}
		private static Match parse(string reply)
		{
			onConsole?.Invoke("SOLNOTECHomeVersion.parse");
			Match match = Match.Empty;
			foreach (string label in new string[]
				{
					"Firmware Version:",
					"Current Version:",
				}
			)
			{
				// Labels are tried in order, and non-digits after the label are skipped; e.g.
				// "Firmware Version: v1.2.3" gives group 1 "1.2.3", major 1 and minor 2.
				match = Regex.Match(reply ?? String.Empty, Regex.Escape(label) + @"\D*((\d+)\.(\d+)(?:\.\d+)*)");
				if (match.Success)
				{
					break;
				}
			}
			return match;
		}
	}
}
