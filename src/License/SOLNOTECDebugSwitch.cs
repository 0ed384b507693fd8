/*
 * Turns driver tracing on or off from three sources: the atStart constructor flag, and two file
 * flags in the debug folder, one named after the assembly and one named ALL. Start reads the
 * driver version and begins watching both flags. Each flag change calls syncState, which
 * recomputes the state, starts the logger when tracing turns on and raises onChanged. Until Start
 * runs, the flags are null and count as unset.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	// Driver trace switch
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;
		public Action<string> onConsole;

		// Flag state
		private bool active;
		public bool isOn
		{
			get { return active; }
		}
		private void setActive(bool value)
		{
			active = value;
		}
		private SOLNOTECLogger logger = new SOLNOTECLogger();
		public SOLNOTECLogger Logger
		{
			get { return logger; }
		}
		private void setLogger(SOLNOTECLogger value)
		{
			logger = value;
		}
		private string version = "X.X.X";
		public string driverVersion
		{
			get { return version; }
		}
		private void setDriverVersion(string value)
		{
			version = value;
		}
		// Init
		private Assembly driverAssembly;
		private string moduleName;
		private bool traceAtStart;
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			driverAssembly = assembly;
			moduleName = module;
			traceAtStart = atStart;
			// The logger starts at once when tracing is requested at construction, before any flag
			// is watched.
			setActive(atStart);
			if (isOn)
			{
				startLogger();
			}
		}
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
			// Null-conditional because Dispose may run before Start has created the flags.
			moduleFlag?.Dispose();
			allFlag?.Dispose();
			Logger?.Stop();
		}
		private SOLNOTECFileFlag moduleFlag, allFlag;
		public void Start()
		{
			var name = driverAssembly.GetName().Name;
			setDriverVersion(SOLNOTECLicenseFiles.driverVersion(driverAssembly));
			// A missing AssemblyInformationalVersion gives an empty string, which is replaced by
			// the placeholder.
			if (driverVersion == String.Empty)
			{
				setDriverVersion("X.X.X");
			}
			onConsole?.Invoke("SOLNOTECDebugSwitch.Start: " + name);
			if (traceAtStart)
			{
				CrestronConsole.PrintLine(moduleName + " " + driverVersion + " [Trace issue start]");
			}
			moduleFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
			allFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
			foreach (var flag in new SOLNOTECFileFlag[] { moduleFlag, allFlag })
			{
				flag.onException = flagException;
				flag.onChanged = flagChanged;
				flag.Start();
			}
		}
		public void Log(string message)
		{
			Logger.Log(message);
		}
		private void syncState()
		{
			onConsole?.Invoke("SOLNOTECDebugSwitch.syncState");
			// With traceAtStart set the result is always on, so the file flags can only turn
			// tracing on, never off.
			var on = traceAtStart || (moduleFlag?.isSet ?? false) || (allFlag?.isSet ?? false);
			if (on == isOn)
			{
				return;
			}
			CrestronConsole.PrintLine(moduleName + " " + driverVersion + " Trace issue set to " + (on ? "on" : "Off"));
			setActive(on);
			// Turning off leaves the logger running; only Dispose stops it.
			if (on)
			{
				startLogger();
			}
			onChanged?.Invoke(on);
		}
		private void startLogger()
		{
			Logger.Start();
			// An existing displayMessage handler is kept; printMessage is only the default.
			if (Logger.displayMessage == null)
			{
				Logger.displayMessage = printMessage;
			}
		}
		private void flagException(string message, Exception e)
		{
			onException?.Invoke(message, e);
		}
		private void flagChanged(bool isSet)
		{
			syncState();
		}
		private void printMessage(string message)
		{
			CrestronConsole.PrintLine(moduleName + " " + message);
		}
	}
}
