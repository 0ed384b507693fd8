// Stand-in for the Crestron control system's SIMPL# API (Crestron.SimplSharp), the host program that
// loads the driver. It covers only the members the driver calls, answered from this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
	/// <summary>
	/// The control system's console.
	/// </summary>
	public static class CrestronConsole
	{
		/// <summary>
		/// Environment variable that holds a run's reply to a console command: this prefix and the
		/// command in upper case, e.g. CRESTRON_CONSOLE_VERSION.
		/// </summary>
		public const string replyPrefix = "CRESTRON_CONSOLE_";

		/// <summary>
		/// Writes one line to the console (standard output).
		/// </summary>
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// Runs a control system console command. A run sets the reply in the environment; with
		/// none set, the command fails with an empty reply.
		/// </summary>
		public static bool SendControlSystemCommand(string command, ref string reply)
		{
			reply = Environment.GetEnvironmentVariable(replyPrefix + (command ?? String.Empty).Trim().ToUpperInvariant()) ?? String.Empty;
			return reply != String.Empty;
		}
	}

	/// <summary>
	/// The control system's network adapters.
	/// </summary>
	public static class CrestronEthernetHelper
	{
		public enum ETHERNET_PARAMETER_TO_GET
		{
			GET_MAC_ADDRESS,
		}

		/// <summary>
		/// Reads a parameter of network adapter number adapter: this machine's interfaces in the
		/// system's order, loopback left out unless it is the only one.
		/// </summary>
		public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
		{
			var all = NetworkInterface.GetAllNetworkInterfaces();
			var nics = all.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
			var nic = (nics.Length > 0 ? nics : all)[adapter];
			return String.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
		}
	}
}
