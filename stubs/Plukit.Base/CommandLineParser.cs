// Stands in for Plukit.Base's CommandLineParser (the maker's base library, outside this
// repository): splits a program's arguments into named parameters and plain arguments. Written
// from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Plukit.Base {
	/// <summary>
	/// Reads "-name value", "--name value", "-name=value", "--name=value" and bare "-flag" (an empty
	/// value) into Parameters; anything else goes to Arguments in order. A value is the next
	/// argument when it does not start with '-'. Names are matched ignoring case.
	/// </summary>
	public class CommandLineParser {
		public Dictionary<string, string> Parameters { get; private set; }
		public List<string> Arguments { get; private set; }

		public CommandLineParser(string[] args) {
			Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			Arguments = new List<string>();
			if (args == null) return;
			for (int i = 0; i < args.Length; i++) {
				var arg = args[i];
				if (string.IsNullOrEmpty(arg)) continue;
				if (!IsName(arg)) {
					Arguments.Add(arg);
					continue;
				}
				var name = arg.TrimStart('-');
				string value;
				int eq = name.IndexOf('=');
				if (eq >= 0) {
					value = name.Substring(eq + 1);
					name = name.Substring(0, eq);
				} else if (i + 1 < args.Length && args[i + 1] != null && !IsName(args[i + 1])) {
					value = args[++i];
				} else {
					value = "";
				}
				if (name.Length == 0) {
					Arguments.Add(arg);
					continue;
				}
				Parameters[name] = value;
			}
		}

		/// <summary>"-x" and "--x" are names; "-", "--" and negative numbers ("-5") are not.</summary>
		private static bool IsName(string arg) {
			if (arg.Length < 2 || arg[0] != '-') return false;
			double number;
			if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
			return arg.TrimStart('-').Length > 0;
		}

		/// <summary>Absent gives defaultValue; a bare flag is true; otherwise true/false, yes/no, on/off or a number.</summary>
		public bool BoolParameter(string name, bool defaultValue) {
			string value;
			if (!Parameters.TryGetValue(name, out value)) return defaultValue;
			if (string.IsNullOrEmpty(value)) return true;
			switch (value.Trim().ToLowerInvariant()) {
				case "true": case "yes": case "on": case "1": return true;
				case "false": case "no": case "off": case "0": return false;
			}
			long number;
			if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number != 0;
			return defaultValue;
		}

		/// <summary>Logs what was read.</summary>
		public void DebugPrint() {
			foreach (var pair in Parameters) Logger.WriteLine("Parameter: " + pair.Key + " = " + pair.Value);
			foreach (var arg in Arguments) Logger.WriteLine("Argument: " + arg);
		}
	}
}
