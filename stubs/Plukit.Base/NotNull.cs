// Stands in for Plukit.Base.NotNull<T> (the maker's base library): a reference that is checked
// for null where it is made, so a method taking one needs no check of its own. Written from the
// callers in src/ (UniverseManager.Draw takes the DeviceContext as one).
using System;

namespace Plukit.Base
{
	public struct NotNull<T> where T : class
	{
		private readonly T _value;

		public NotNull(T value)
		{
			if (value == null) throw new ArgumentNullException("value");
			_value = value;
		}

		/// <summary>The reference; throws for a default(NotNull) that was never given one.</summary>
		public T Value
		{
			get {
				if (_value == null) throw new InvalidOperationException("NotNull<" + typeof(T).Name + "> holds no value.");
				return _value;
			}
		}

		public static implicit operator NotNull<T>(T value)
		{
			return new NotNull<T>(value);
		}

		public static implicit operator T(NotNull<T> value)
		{
			return value.Value;
		}

		public override string ToString()
		{
			return _value == null ? "" : _value.ToString();
		}
	}
}
