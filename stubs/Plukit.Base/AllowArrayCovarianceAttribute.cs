// Stands in for Plukit.Base.AllowArrayCovarianceAttribute (the maker's base library): a marker that
// a member uses array covariance on purpose. It has no effect at run time.
using System;

namespace Plukit.Base
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
	public sealed class AllowArrayCovarianceAttribute : Attribute
	{
	}
}
