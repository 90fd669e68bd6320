/*
 * Implements typewriterMode. 'on' sets the API's TypeWriterMode flag. 'off' clears the flag and
 * can optionally blank the speaker's line and end the dialogue. Verify checks the mode word and
 * both optional booleans ahead of time.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Notifications;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class TypeWriterModeCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "typewriterMode"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            switch(bits[1]) {
                case "on":
                    api.TypeWriterMode = true;
                    break;
                case "off":
                    // Turning the mode off while an option choice is pending throws instead of
                    // continuing.
                    if(api.WaitingOnOptionChoice) {
                        throw new Exception("Ending dialogue while waiting for options. This should not happen.");
                    }

                    // Both flags default to false when absent, and endDialogue only acts when
                    // clear is true. For example, 'typewriterMode off true true' blanks the line
                    // and moves on, while 'typewriterMode off false true' only turns the mode off.
                    var clear = bits.Length >= 3 && bool.Parse(bits[2]);
                    var endDialogue = bits.Length >= 4 && bool.Parse(bits[3]);

                    api.TypeWriterMode = false;
                    if(clear) {
                        api.Speaker.Say("", NotificationParams.EmptyParams, false, api.PlayerEntity.Id);
                        api.Speaker.ClearCompleteDialogueLine();
                        if(endDialogue) {
                            api.MoveImmediatelyToNext = true;
                        }
                    }
                    break;
                default:
                    // Execute only logs an unknown mode word, while Verify throws on the same
                    // value.
                    Logger.WriteLine("typewriterMode encountered a value that was neither on or off.");
                    break;
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue) {
            if(bits.Length < 2) {
                throw new Exception("Incorrect number of args for typewriterMode. Needs: on/off, [opt]clear, [opt]endDialogue.");
            }

            // The mode words are matched case-sensitively in both methods, so 'On' is rejected.
            switch(bits[1]) {
                case "on":
                case "off":
                    break;
                default:
                    throw new Exception("Unable to parse the first argument as \"on\" or \"off\". Was: " + bits[1]);
            }

            if(bits.Length >= 3 && !bool.TryParse(bits[2], out _)) {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
            }

            if(bits.Length >= 4 && !bool.TryParse(bits[3], out _)) {
                throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
            }
        }
    }
}
