/*
 * Plays a particle effect and a sound at a villager's feet for the talking player. Verify checks
 * that three arguments are present and looks up the particle and sound codes in their databases,
 * discarding the results. Execute does nothing when no villager has the given code.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Effects;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class EmitParticlesAtVillagerCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "emitParticlesAtVillagerCommand"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var villagerCode = bits[1];
            var particleCode = bits[2];
            var soundCode = bits[3];
            Villager villager;

            // The villager is looked up in the server's village director, not in the speaker's
            // village, and a missing code is skipped without a log.
            if (ServerContext.VillageDirector.Village.TryGetVillagerByCode(villagerCode, out villager)) {
                BaseEffects.EmitParticlesAndSounds(api.PlayerEntity, villager.Entity().FeetLocation(), particleCode, soundCode);
            }

            yield break;
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for emitParticlesAtVillagerCommand. Needs: villagerCode, particlesCode, soundCode.");
            }
            GameContext.ParticleDatabase.GetParticle(bits[2]);
            GameContext.SoundDatabase.GetSoundDefinition(bits[3]);
        }
    }
}
