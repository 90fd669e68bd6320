/*
 * Dialogue command that restarts the dialogue at a given node only when the player's reputation
 * with the speaking villager meets a named level and, if the village holds the named global, that
 * global equals the requested value. Execute quietly does nothing when the player or its logic is
 * missing, or when the tutorial is unfinished and a particular main quest is incomplete. Verify
 * checks the argument count, the boolean, the reputation level name and the target node.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Reputation;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class branchIfFriendshipAndGlobal : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "branchIfFriendshipAndGlobal";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            var level = bits[1];
            var global = bits[2];
            var desiredValue = bits[3];
            var branch = bits[4];

            // The checks below can only clear this flag, so the branch is taken only when neither
            // check fails.
            var pass = true;

            if (api.PlayerEntity == null) yield break;
            if (api.PlayerEntity.PlayerEntityLogic == null) yield break;
            // Before the tutorial is done, the branch is skipped unless that quest is complete,
            // and the api's reputation notification flag is turned off.
            if (!api.PlayerEntity.PlayerEntityLogic.HasCompletedTutorial) {
                if (!api.PlayerEntity.PlayerEntityLogic.Journal.IsQuestComplete("dornenor.mainQuest.MaxBarn")) {
                    api.ShowQuestRepNotification = false;
                    Logger.WriteLine("Skipping going to friendship quest due to not owning a license.");
                    yield break;
                }
            }

            var villager = api.Speaker.GetNameCode();
            var repLevel = GameContext.ReputationDatabase.GetReputationLevel(level);
            if (!repLevel.Meets(api.PlayerEntity.PlayerEntityLogic.GetReputation(villager))) {
                pass = false;
            }

            bool val;
            // A global missing from the village leaves pass unchanged, so an absent global never
            // blocks the branch. For example, globalValue false with no such global still branches
            // if the reputation check passes.
            if (api.Speaker.GetVillage().Globals.TryGetValue(global, out val)) {
                if (!(Boolean.Parse(desiredValue) == val)) {
                    pass = false;
                }
            }

            if (pass) {
                api.RestartDialog(branch);
            }

            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 5) {
                throw new Exception("Incorrect number of arguments for branchIfFriendshipAndGlobal. Needs: friendshipLevel, globalName, globalValue, targetBranch");
            }
            var level = bits[1];
            var global = bits[2];
            var desiredValue = bits[3];
            var branch = bits[4];

            bool res;
            if (!Boolean.TryParse(desiredValue, out res)) {
                throw new Exception("globalValue must be true or false");
            }

            try {
                GameContext.ReputationDatabase.GetReputationLevel(level);
            } catch (Exception) {
                throw new Exception("Incorrect reputation level in branchMeetsFriendshipLevel: " + level);
            }

            if (!dialogue.NodeExists(branch)) {
                throw new Exception("Unable to find the dialogue node: " + branch);
            }
        }
    }
}
