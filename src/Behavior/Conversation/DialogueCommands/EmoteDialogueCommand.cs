/*
 * Makes the speaker play an emote, either alongside the dialogue or by holding the dialogue until
 * the emote's step. A merchant speaker ignores interactions while a blocking emote plays and
 * resumes them when the iterator is continued.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class EmoteDialogueCommand : IDialogueCommandBuilder {

        public string Kind {
            get { return "emote"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {

            var merchant = api.Speaker as MerchantEntityLogic;
            // The optional third argument is parsed as a bool. When it is absent the emote blocks,
            // and text that is not a bool throws, which Verify checks in advance.
            var simultaneous = bits.Length > 2 && Boolean.Parse(bits[2]);
            if (simultaneous) {
                if (merchant != null) {
                    merchant.ResumeInteractions();
                }
                api.Speaker.Emote(bits[1]);
            } else {
                if (merchant != null) {
                    merchant.IgnoreInteractions();
                }
                // The yielded timestep is the current step plus the value Emote returns, so the
                // command resumes once that many steps have passed.
                yield return api.Speaker.GetStep() + api.Speaker.Emote(bits[1]);
            }
            if (merchant != null) {
                merchant.ResumeInteractions();
            }
        }
        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) {
                throw new Exception("Incorrect number of args for emote. Needs: emote, [opt]simultaneous.");
            }
            if (bits.Length > 2) {
                Boolean.Parse(bits[2]);
            }
            GameContext.EmoteDatabase.Get(bits[1]);
        }
    }
}
