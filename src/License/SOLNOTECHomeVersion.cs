extern alias gcl;
using gcl.Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{

	/// <summary>
	/// SOLNOTECHomeVersion - reads the SOLNOTEC.home license version from the control system
	/// </summary>
	public static class SOLNOTECHomeVersion
	{
		private static readonly object sync = new object(); 
		private static string cached = string.Empty; 
		private static int major, minor;	//cache
		private static int attempts, lastAttempt;	//rate limit

		/// ACTIONS: console + exe handler'd BY DRIVER!
		public static Action<string> onConsole;
		public static Action<string, Exception> onException;

		/// ACTION - Get actual Version from the control system
		public static string version()
		{
			onConsole?.Invoke("SOLNOTEC LIC READ VERSION FROM CCS");
			lock (sync)
            {
				read();
				return cached;
			}
		}

		/// ACTION - true when the installed version is at least major.minor
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke(string.Format("SOLNOTEC LIC TEST ATLEAST {0}, {1}.", major, minor));
			lock (sync)
			{
				read();
				if (cached == string.Empty)
				{
					return unknown; //caller indicates what to assume when unreachable
				}
				// With 2.5 installed, atLeast(2, 3) and atLeast(2, 5) are true, atLeast(3, 0) is
				// false.
				return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && !(SOLNOTECHomeVersion.minor < minor));
			}
		}

		/// ACTION - read once, retry at most 3 times per minute
		private static void read()
		{
			// Once a version is found it is never read again.
			if (cached != string.Empty)
			{
				return; //cached
			}
			// After three attempts, reads are skipped until 60 seconds pass since the last one;
			// attempts never resets, so retries then run at most once a minute.
			if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000)
			{
				return; //rate limited
			}
				attempts++;
				lastAttempt = Environment.TickCount;

			onConsole?.Invoke(string.Format("SOLNOTEC LIC CACHEBLEED/SOLNOTEC EXTANT, from CCS. ATTEMPT #: {0}", attempts));

			try 
			{
				string Echo = string.Empty;
				bool answer = CrestronConsole.SendControlSystemCommand("license:SystemTest license:Text:", ref Echo);
				Match target = parse(Echo); 

				onConsole?.Invoke(string.Format("SOLNOTEC LIC *RWCS* EXTANT, at ANSWER SUCCESS: {0}, AS STRING {1}", answer, target.Success));

				if (!target.Success)
				{
					return;
				}
				major = int.Parse(target.Groups[2].Value);
				minor = int.Parse(target.Groups[3].Value);
				// Set last, so a failed int.Parse leaves the cache empty and a later call retries.
				cached = target.Groups[1].Value;
			}
			catch (Exception e) 
			{ 
				onException?.Invoke("SOLNOTEC LIC CCS FAIL", e);
			}
		}

		/// console output -> version match for the first license name found
		private static Match parse(string answer)
		{
			onConsole?.Invoke("SOLNOTEC LIC SECOND FUNCTION");
			Match found = Match.Empty;
			foreach (string file in new string[] { "SOLNOTEC.home=", "home.license=" })
			{
				// The ".lic." part is optional; "SOLNOTEC.home=2.14" gives cached "2.14", major 2,
				// minor 14.
				found = Regex.Match(answer ?? string.Empty, Regex.Escape(file) + @"(?:\.lic\.)?((\d+)\.(\d+))");
				if (found.Success)
				{
					break;
				}
			}
			return found;
		}
	}
}
