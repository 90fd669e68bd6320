/*
 * Registers the place effect under its kind code and builds a new PlaceEffect for each request
 * from the step, entity, painter, facade and data. The definition and mode are not used.
 */
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	internal sealed class PlaceEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.PlaceEffect";
		}

		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new PlaceEffect(step, entity, painter, facade, data);
		}
	}
}
