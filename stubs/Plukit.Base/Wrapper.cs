// Stands in for Plukit.Base.Wrapper<T> (the maker's base library): a value-type box around one
// value. Callers keep arrays of it (default element = empty, `default(Wrapper<T>)` clears a slot)
// so that storing a reference into the array needs no covariance check. Written from the callers in src/.
namespace Plukit.Base
{
	public struct Wrapper<T>
	{
		public T Value;

		public Wrapper(T value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value == null ? "" : Value.ToString();
		}
	}
}
