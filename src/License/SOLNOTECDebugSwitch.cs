extern alias gcl;
using SOLNOTEC.Support;
using gcl.Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{

	/// <summary>
	/// SOLNOTECDebugSwitch - module debug switch
	/// 
	/// Debug is on at start or while the module's or the global debug flag file is set.
	/// While on, logger messages are printed to the console with the module name.
	/// 
	/// </summary>
	public class SOLNOTECDebugSwitch : IDisposable
	{
		private SOLNOTECLogger logger = new SOLNOTECLogger();							
		private bool on;	 								
		private System.Reflection.Assembly assembly; 							
		private string module;													
		private bool atStart;													
		private string version = "checking...";				    
		private SOLNOTECFileFlag moduleFlag; 		
		private SOLNOTECFileFlag globalFlag; 

		//
		public Action<string, Exception> onException;
		public Action<bool> onChanged;
		public Action<string> onConsole;

		/// Constructor
		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			this.assembly = assembly;
			this.module = module;
			this.atStart = atStart;
			// When debug is on at start, the logger runs from construction on, so messages logged
			// before Start are printed too.
			setOn(atStart);
			if (isOn)
			{ 
				flag_start();
			}
		}

		public SOLNOTECLogger Logger   
		{
			get { return logger; }
		}

		public bool isOn			   
		{
			get { return on; }
		}

		private void setOn(bool value)
		{
			on = value;
		}

		public string driverVersion	  
		{
			get { return version; }
		}

		private void setVersion(string value)
		{
			version = value;
		}

		/// Disposable
		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTEC DEBUG SWITCH, Disposed");
			// The flag watchers are released before the logger stops. Every member is
			// null-checked, so Dispose also works when Start never ran.
			moduleFlag?.Dispose();
			globalFlag?.Dispose();
			Logger?.Stop();
		}

		/// ACTION - One-Time: read driver version, start flag watchers
		public void Start()
		{
			string assemblyName = assembly.GetName().Name;

			start: 
			setVersion(SOLNOTECLicenseFiles.driverVersion(assembly));
			// An empty version falls back to the placeholder text, so console lines never show a
			// blank version.
			if (driverVersion == string.Empty)
			{
				setVersion("checking...");
			}

			onConsole?.Invoke("SOLNOTEC DEBUG SWITCH, Subscribed: " + assemblyName); 
			if (atStart)
			{
				CrestronConsole.PrintLine(module + ", " + driverVersion + " 'RWCS' debug sw. ON AT STARTUP.");
			}
			// There is one flag for this assembly and one shared by all modules. Either flag being
			// set turns debug on.
			moduleFlag = new SOLNOTECFileFlag("debug", assemblyName);
			globalFlag = new SOLNOTECFileFlag("debug", "global");
			foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { moduleFlag, globalFlag })
			{
				flag.onException = flag_exception;
				flag.onChanged = flag_changed;
				flag.Start();
			}
		}

		/// LEGACY: level 0.  'debug' module message: on Console AND While Set
		public void Log(string message)
		{
			Logger.Log(message);
		}

		/// ACTION
		private void flag_change()
		{
			onConsole?.Invoke("SOLNOTEC DEBUG SWITCH, Flag Change");
			// atStart keeps debug on whatever the flags say. Until Start creates the flags, they
			// count as clear.
			bool debugOn = atStart || (moduleFlag?.isSet ?? false) || (globalFlag?.isSet ?? false);  
			// With no transition, nothing is printed and onChanged is not raised. Repeated flag
			// events are therefore harmless.
			if (debugOn == isOn)
			{
				return;
			}
			CrestronConsole.PrintLine(module + ", " + driverVersion + " debug sw. turned " + (debugOn ? "ON" : "OFF")); 
			setOn(debugOn);
			if (debugOn)
			{
				flag_start();
			}
			onChanged?.Invoke(debugOn);
		}

		/// DEBUG SWITCH ACTION
		private void flag_start()
		{
			Logger.Start(); //idempotent
			// An existing display delegate is kept, so turning debug on again never replaces a
			// delegate already installed.
			if (Logger.displayMessage != null)
			{
				return;
			}
			Logger.displayMessage = log_notify;
		}

		///HANDLE FLAG CHANGE HAS EXCEPTION
		private void flag_exception(string message, Exception exception)
		{
			onException?.Invoke(message, exception);
		}

		/// flag file set or cleared
		private void flag_changed(bool set)
		{
			flag_change();
		}

		/// ACTION - console print DELEGATE
		private void log_notify(string message)
		{
			CrestronConsole.PrintLine(module + ", " + message);
		}
	}
}
