/*
 * Builds a combined effect from two effects looked up in the shared effect database by kind code:
 * one emits particles and one plays a sound. Both are created from the same mode, step, entity,
 * painter, facade and data blob, then wrapped together in a ParticleSoundEffect.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Logic;

namespace Dornenor.Effects
{
	public sealed class ParticleSoundEffectBuilder : IEffectBuilder
	{
		public void Dispose() {}
		public void Load() {}

		public static string KindCode()
		{
			return "dornenor.effect.ParticleSoundEffect";
		}
		
		public string Kind()
		{
			return KindCode();
		}

		public IEffect Instance(Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data, EffectDefinition definition, EffectMode mode)
		{
			var emitParticlesEffect = GameContext.EffectDatabase.Instance(EmitParticlesEffectBuilder.KindCode(), mode, step, entity, painter, facade, data);
			var playSoundEffect = GameContext.EffectDatabase.Instance(PlaySoundEffectBuilder.KindCode(), mode, step, entity, painter, facade, data);
			return new ParticleSoundEffect(emitParticlesEffect, playSoundEffect);
		}
	}
}
