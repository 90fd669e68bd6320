/*
 * Interface, keyed by Kind, that creates an untyped weather component from a specification and a
 * blob.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Weather {
	[Obfuscation(Exclude = true)]
	public interface IWeatherComponentBuilder {
		string Kind();
		object Instance(WeatherSpecification weather, Blob config);
	}
}
