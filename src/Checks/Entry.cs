namespace Dornenor.Checks {
	/// <summary>
	/// One line of the start-up hardware check: what was measured, the value found, the minimum
	/// asked for, and whether the machine meets it. Unknown values pass, so a machine is never
	/// refused for what could not be read.
	/// </summary>
	public sealed class Entry {
		public readonly string Name;
		public readonly string Found;
		public readonly string Required;
		public readonly bool Passed;

		public Entry(string name, string found, string required, bool passed) {
			Name = name;
			Found = found;
			Required = required;
			Passed = passed;
		}

		public override string ToString() {
			return (Passed ? "[ok]   " : "[FAIL] ") + Name + ": " + Found + " (minimum " + Required + ")";
		}
	}
}
