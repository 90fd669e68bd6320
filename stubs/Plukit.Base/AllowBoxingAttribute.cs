// Stands in for Plukit.Base.AllowBoxingAttribute (the maker's base library): a marker that a
// member boxes value types on purpose. It has no effect at run time.
using System;

namespace Plukit.Base
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
	public sealed class AllowBoxingAttribute : Attribute
	{
	}
}
