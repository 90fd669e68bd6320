/*
 * Implements delay. The speaker waits for a span of time, waking every 1000 steps to see whether
 * the player interacted. An interaction ends the wait early; in both cases the speaker's line is
 * cleared.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Notifications;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class DelayCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "delay"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            long delayAmount = 3000000;
            if (bits.Length > 1) {
                // The millisecond argument is scaled by Constants.TimestepsPerMilliSecond. With no
                // argument, the fixed default is used as it stands.
                delayAmount = int.Parse(bits[1]) * Constants.TimestepsPerMilliSecond;
            }

            var speaker = api.Speaker;
            // Clearing first means an interaction from before the delay cannot end it right away.
            speaker.ClearInteractions();
            var delay = speaker.GetStep() + delayAmount;
            while(speaker.GetStep() < delay) {
                // Each yield asks to resume 1000 steps later. The interaction poll runs after the
                // caller resumes the iterator.
                yield return speaker.GetStep() + 1000L;
                if(speaker.PollWasInteracted(api.PlayerEntity.Id)) {
                    speaker.ClearInteractions();
                    speaker.Say("", NotificationParams.EmptyParams, false, api.PlayerEntity.Id);
                    yield break;
                }
            }

            // Only a delay that runs its full length sets MoveImmediatelyToNext; an interrupted
            // delay stops without setting it.
            speaker.ClearInteractions();
            speaker.Say("", NotificationParams.EmptyParams, false, api.PlayerEntity.Id);
            api.MoveImmediatelyToNext = true;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if (bits.Length > 1 && !int.TryParse(bits[1], out _)) {
                throw new Exception("Failed to parse millis argument as int. Was " + bits[1]);
            }
        }
    }
}
