/*
 * Loads optional key/value settings from a JSON file beside the application and serves them by
 * key. The constructor reads an array of key/value objects from "<assembly name>[.<paired>].json"
 * in the base directory into a case-insensitive dictionary. getParameter then looks up a trimmed
 * key and falls back to the caller's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
	public class FillInEntry
	{
		
		
		public string key { get; set; }     
		
		
		public string value { get; set; }  
	}

	public class FillIns
	{
		private readonly Dictionary<string, string> _parameters =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public FillIns(System.Reflection.Assembly sender,
		               string paired = "")
		{
			var path = string.Empty;
			try
			{
				var assemblyName = sender.GetName().Name;
				var pairedSuffix = string.IsNullOrEmpty(paired) ? string.Empty : "." + paired;
				// For example, assembly Foo with paired "a" reads Foo.a.json, and an empty paired
				// reads Foo.json.
				path = AppDomain.CurrentDomain.BaseDirectory + assemblyName + pairedSuffix + ".json";
				if (!File.Exists(path))
				{
					// A missing file leaves the set empty, so every lookup returns its default.
					return;
				}
				var entries = JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(path));
				if (entries == null)
				{
					return;
				}
				foreach (var entry in entries)
				{
					// Keys are trimmed; null entries and blank keys are skipped.
					string key = entry?.key?.Trim();
					if (string.IsNullOrEmpty(key))
					{
						continue;
					}
					if (_parameters.ContainsKey(key))
					{
						ErrorLog.Warn(path + " contains duplicate key: " + key + " , last value wins");
					}

					// Values are trimmed too; a null value is stored and later treated as absent.
					_parameters[key] = entry.value?.Trim();
				}
			}
			catch (Exception ex)
			{
				// Any read or parse error discards everything loaded so far.
				_parameters.Clear();
				ErrorLog.Exception(path + " not accessible -> e.g. bad format ", ex);
			}
		}
		
		public string getParameter(string key,
		                           string useInstead = "")
		{
			if (key == null)
			{
				return useInstead;
			}
			string value;
			// The lookup trims and ignores case, matching how the keys were stored.
			if (!_parameters.TryGetValue(key.Trim(), out value) || value == null)
			{
				return useInstead;
			}
			return value;
		}
	}
}
