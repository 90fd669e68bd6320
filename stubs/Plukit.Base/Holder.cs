// Stands in for Plukit.Base.Holder<T> (the maker's base library): a mutable reference cell that
// callers hand around and update (counters, results of callbacks). Written from the callers in src/.
namespace Plukit.Base
{
	public class Holder<T>
	{
		public T Value;

		public Holder()
		{
		}

		public Holder(T value)
		{
			Value = value;
		}

		public override string ToString()
		{
			return Value == null ? "" : Value.ToString();
		}
	}
}
