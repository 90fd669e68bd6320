// Replacement of the Yarn dialogue runtime (namespace Yarn), written for this project from the
// callers in src/Behavior/Conversation: the value type that dialogue variables hold. A value is a
// number, a string, a bool or null, and reads as any of the three kinds on request.
using System;
using System.Globalization;

namespace Yarn
{
	public class Value : IComparable, IComparable<Value>
	{
		public enum Type
		{
			Number,
			String,
			Bool,
			Null
		}

		public static readonly Value NULL = new Value();

		private readonly double _number;
		private readonly string _string;
		private readonly bool _bool;

		public Type type { get; private set; }

		public Value()
		{
			type = Type.Null;
		}

		public Value(double value)
		{
			type = Type.Number;
			_number = value;
		}

		public Value(string value)
		{
			if (value == null) {
				type = Type.Null;
				return;
			}
			type = Type.String;
			_string = value;
		}

		public Value(bool value)
		{
			type = Type.Bool;
			_bool = value;
		}

		public double AsNumber
		{
			get {
				switch (type) {
					case Type.Number:
						return _number;
					case Type.String:
						double parsed;
						return double.TryParse(_string, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0.0;
					case Type.Bool:
						return _bool ? 1.0 : 0.0;
					default:
						return 0.0;
				}
			}
		}

		public string AsString
		{
			get {
				switch (type) {
					case Type.Number:
						return _number.ToString(CultureInfo.InvariantCulture);
					case Type.String:
						return _string;
					case Type.Bool:
						return _bool.ToString();
					default:
						return "null";
				}
			}
		}

		public bool AsBool
		{
			get {
				switch (type) {
					case Type.Number:
						return !double.IsNaN(_number) && _number != 0.0;
					case Type.String:
						return !string.IsNullOrEmpty(_string);
					case Type.Bool:
						return _bool;
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// Same kind and same content; null equals only null. (The dialogue language's own "=="
		/// is looser: see LooselyEquals.)
		/// </summary>
		public override bool Equals(object obj)
		{
			var other = obj as Value;
			if (other == null || other.type != type) return false;
			switch (type) {
				case Type.Number:
					return _number.Equals(other._number);
				case Type.String:
					return _string == other._string;
				case Type.Bool:
					return _bool == other._bool;
				default:
					return true;
			}
		}

		/// <summary>
		/// Equality as dialogue expressions compare: null equals anything empty (null, 0, false,
		/// ""), so an unset variable compares as 0 or false; otherwise the left side's kind decides
		/// how both sides are read.
		/// </summary>
		internal bool LooselyEquals(Value other)
		{
			if (type == Type.Null) return other.IsEmpty;
			if (other.type == Type.Null) return IsEmpty;
			switch (type) {
				case Type.Number:
					return AsNumber == other.AsNumber;
				case Type.String:
					return AsString == other.AsString;
				default:
					return AsBool == other.AsBool;
			}
		}

		private bool IsEmpty
		{
			get {
				switch (type) {
					case Type.Number:
						return _number == 0.0;
					case Type.String:
						return _string.Length == 0;
					case Type.Bool:
						return !_bool;
					default:
						return true;
				}
			}
		}

		public override int GetHashCode()
		{
			switch (type) {
				case Type.Number:
					return _number.GetHashCode();
				case Type.String:
					return _string.GetHashCode();
				case Type.Bool:
					return _bool.GetHashCode();
				default:
					return 0;
			}
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as Value);
		}

		/// <summary>
		/// Strings order among themselves by ordinal; every other pairing orders by number.
		/// </summary>
		public int CompareTo(Value other)
		{
			if (other == null) return 1;
			if (type == Type.String && other.type == Type.String) return string.CompareOrdinal(_string, other._string);
			return AsNumber.CompareTo(other.AsNumber);
		}

		public override string ToString()
		{
			return string.Format("[Value: type={0}, value={1}]", type, AsString);
		}
	}
}
