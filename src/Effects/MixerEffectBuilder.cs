/*
 * Registers the mixer effect under its kind code and creates a new MixerEffect for each request.
 * The painter passed in must be a dock painter, or the cast throws; every other input is ignored.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.TileStates.Docks;

namespace Dornenor.Effects
{
	internal sealed class MixerEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.cooking.Mixer";
		}

		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			return new MixerEffect((DockTileStateEntityPainter)painter);
		}
	}
}
