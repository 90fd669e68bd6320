// Stands in for Plukit.Base.Wrapper<T> (the maker's base library): a reference box around one
// value, so that it can be shared and replaced in place. Written from the callers in src/.
namespace Plukit.Base
{
	public class Wrapper<T>
	{
		public T Value;

		public Wrapper()
		{
		}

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
