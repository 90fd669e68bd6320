// Stands in for Plukit.Base.Maybe<T> (the maker's base library): an optional value; the default
// is "nothing". Written from the callers in src/.
using System;

namespace Plukit.Base
{
	public struct Maybe<T>
	{
		private readonly T _value;
		private readonly bool _hasValue;

		public static readonly Maybe<T> Nothing = default(Maybe<T>);

		public Maybe(T value)
		{
			_value = value;
			_hasValue = true;
		}

		public static Maybe<T> With(T value)
		{
			return new Maybe<T>(value);
		}

		public static implicit operator Maybe<T>(T value)
		{
			return new Maybe<T>(value);
		}

		public bool HasValue
		{
			get { return _hasValue; }
		}

		/// <summary>The value; throws when there is none.</summary>
		public T Value
		{
			get {
				if (!_hasValue) throw new InvalidOperationException("Maybe has no value.");
				return _value;
			}
		}

		public override string ToString()
		{
			return _hasValue ? "With(" + _value + ")" : "Nothing";
		}
	}
}
