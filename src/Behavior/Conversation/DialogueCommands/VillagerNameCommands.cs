/*
 * Three commands that copy a villager's NameCode into a dialogue variable. They differ only in how
 * the villager is found in the speaker's village: by name, by personality code, or by villager
 * code. A failed lookup logs the missing key and leaves the variable as it was, so the script sees
 * whatever value it held before.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadVillagerNameCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadVillagerName"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // Argument 1 is the lookup key and argument 2 the variable; the variable is read only
            // after a successful lookup.
            var name = bits[1];
            Villager v;
            if (!api.Speaker.GetVillage().TryGetVillagerByName(name, out v)) {
                Logger.WriteLine("No such villager with name: " + name + " in loadVillagerName");
                yield break;
            }
            var variable = bits[2];
            // The stored value is the villager's NameCode, not the name that was passed in.
            api.SetDialogueVariable(variable, new Yarn.Value(v.NameCode));
            yield break;
        }
        /// <summary>
        /// Verify accepts any key, so an unknown name shows up only as a log line when the command
        /// runs.
        /// </summary>
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadVillagerName. Needs: villagerName, variable.");
            }
        }
    }

    public class LoadVillagerNameForPersonalityCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadVillagerNameForPersonality"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var personality = bits[1];
            Villager v;
            // Only the single villager that TryGetVillagerWithPersonality returns is used.
            if (!api.Speaker.GetVillage().TryGetVillagerWithPersonality(personality, out v)) {
                Logger.WriteLine("No such villager with personality: " + personality + " in loadVillagerNameForPersonality");
                yield break;
            }
            var variable = bits[2];
            api.SetDialogueVariable(variable, new Yarn.Value(v.NameCode));
            yield break;
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadVillagerNameForPersonality. Needs: villagerPersonalityCode, variable.");
            }
        }
    }

    public class LoadVillagerNameForCodeCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadVillagerNameForCode"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var code = bits[1];
            Villager v;
            // A miss ends execution here, before bits[2] is read.
            if (!api.Speaker.GetVillage().TryGetVillagerByCode(code, out v)) {
                Logger.WriteLine("No such villager with code: " + code + " in loadVillagerNameForCode");
                yield break;
            }
            var variable = bits[2];
            api.SetDialogueVariable(variable, new Yarn.Value(v.NameCode));
            yield break;

        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadVillagerNameForCode. Needs: villagerCode, variable.");
            }
        }
    }
}
