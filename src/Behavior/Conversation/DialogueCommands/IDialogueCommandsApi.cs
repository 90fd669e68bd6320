/*
 * Declares what a dialogue command can reach while a dialogue runs. It offers read access to the
 * speaker, the player and their position, a set of boolean request flags that commands raise for
 * the dialogue to act on, typed and item variables with an optional flush, node restarts, storage
 * and reputation calls, and item mail. Commands that take time return timestep sequences that the
 * caller steps through.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Reputation;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    /// <summary>
    /// What a running dialogue offers its commands: the speaker and the player, the dialogue
    /// variables, node jumps and the per-run request flags.
    /// </summary>
    public interface IDialogueCommandsApi {
        ISpeaker Speaker { get; }
        Entity PlayerEntity { get; }

        /// <summary>
        /// Every request flag except Timeout has both accessors, so the dialogue can read back a
        /// flag that a command set and clear it again.
        /// </summary>
        bool WaitingOnOptionChoice { get; set; }
        bool PickRandomPoolRequested { get; set; }
        bool RequestPrimaryPersonalityDialogue { get; set; }
        bool TransitionToNewRequested { get; set; }
        bool RequestUpdateStorage { get; set; }
        bool GetQuestRequested { get; set; }
        bool TypeWriterMode { get; set; }
        bool MoveImmediatelyToNext { get; set; }
        bool ShowQuestRepNotification { get; set; }
        bool ShuffleNextOptions { get; set; }
        /// <summary>
        /// Commands can only set Timeout and can only read StoreDialogue. StoreDialogue is changed
        /// through SetStoringOfDialogue.
        /// </summary>
        bool Timeout { set; }
        bool StoreDialogue { get; }

        bool JournalUpdated();
        IDirectorUniverseFacade GetFacade();
        Vector3D PlayerPosition();
        bool CanSeePlayer();

        /// <summary>
        /// Jumps to the node named "Start" unless another node name is given.
        /// </summary>
        void RestartDialog(string start = "Start");
        void RestartLastDialog();
        /// <summary>
        /// The flush argument defaults to false, so a plain call only sets the value.
        /// </summary>
        void SetDialogueVariable(string variable, Yarn.Value value, bool flush = false);
        Yarn.Value GetDialogueVariable(string variable);
        void SetItemVariable(string variable, Item item, bool flush = false);
        Item GetItemVariable(string variable);

        void SetStoringOfDialogue(bool store, string quest = "");
        /// <summary>
        /// The daily quest form also carries the quest title and the day the stored dialogue
        /// expires.
        /// </summary>
        void SetStoringOfDailyQuestDialogue(bool store, string quest, string questTitle, int expiryDay);
        void AdjustReputation(int value, ReputationSource source, bool showQuestRepNotification);

        void AddToItemMail(ItemStack stack);
        void CreateItemMailForUndroppedItems(string uid);
        void SpawnRosemaryRabbit(string name, string type);

        /// <summary>
        /// These return sequences of timesteps rather than finishing at once, so a command such as
        /// walking to a waypoint can run across several steps of the dialogue.
        /// </summary>
        IEnumerable<Timestep> PickRandomLine(string[] arg);
        IEnumerable<Timestep> PickRandomPath(string[] arg);
        IEnumerable<Timestep> SaveProgress(string stage);
        IEnumerable<Timestep> ResumeProgress();
        IEnumerable<Timestep> RunAway();
        IEnumerable<Timestep> MoveToLocation(string waypoint, bool keepPlayerInSight, bool speedUpWhenPlayerNearby, bool allowInterruption);
        /// <summary>
        /// Same walk as the string overload, but it takes the waypoint itself instead of its name.
        /// </summary>
        IEnumerable<Timestep> MoveToLocation(Waypoint waypoint, bool keepPlayerInSight, bool speedUpWhenPlayerNearby, bool allowInterruption);
    }
}
