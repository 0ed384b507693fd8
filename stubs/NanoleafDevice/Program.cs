// Stand-in for a Nanoleaf light-panel controller (a device), for running and testing the driver
// without hardware. Usage: NanoleafDevice [--port N] [--pairing] [--no-mdns]
#region using
using System;
using System.Runtime.InteropServices;
using System.Threading;
#endregion
namespace SOLNOTEC.Stubs
{
	/// <summary>
	/// Console host of the stand-in: prints each request and state change, runs until Ctrl+C or SIGTERM
	/// </summary>
	internal static class Program
	{
		#region Main
		private static int Main(string[] args)
		{
			int port = 16021;
			bool pairing = false, mdns = true;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
				else if (args[i] == "--pairing") pairing = true;
				else if (args[i] == "--no-mdns") mdns = false;
				else
				{
					Console.Error.WriteLine("usage: NanoleafDevice [--port N] [--pairing] [--no-mdns]");
					return 2;
				}
			}
			using ManualResetEventSlim quit = new ManualResetEventSlim();
			using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; quit.Set(); });
			using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; quit.Set(); });
			using NanoleafDevice device = new NanoleafDevice(port, pairing, mdns);
			device.onConsole = line => Console.WriteLine(line);
			device.Start();
			Console.WriteLine("NanoleafDevice listening on 127.0.0.1:" + port + " (pairing " + (pairing ? "on" : "off") + ", mDNS " + (mdns ? "on" : "off") + ")");
			quit.Wait();
			Console.WriteLine("NanoleafDevice stopping");
			return 0;
		}
		#endregion
	}
}
