namespace Dornenor.Checks {
	/// <summary>
	/// One line of the system check: what was measured, what it was, what the game needs, and
	/// whether it passed.
	/// </summary>
	public sealed class Entry {
		public readonly string Name;
		public readonly string Value;
		public readonly string Required;
		public readonly bool Passed;

		public Entry(string name, string value, string required, bool passed) {
			Name = name;
			Value = value;
			Required = required;
			Passed = passed;
		}

		public override string ToString() {
			return (Passed ? "[ok]   " : "[FAIL] ") + Name + ": " + Value + (string.IsNullOrEmpty(Required) ? "" : " (needs " + Required + ")");
		}
	}
}
