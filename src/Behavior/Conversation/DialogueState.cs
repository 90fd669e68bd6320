/*
 * Runs one conversation between a speaker and a player by stepping a Yarn dialogue runner and
 * turning its results into spoken lines, option menus, journal entries and game commands. The
 * constructor binds a Yarn variable store to the player's persistent blob storage, seeds built-in
 * variables and caps the stored reputation. Loading a DialogueSpecification adds its nodes to the
 * Dialogue, and RestartDialog creates the runner enumerator that Interact and RunDialog advance as
 * a Timestep coroutine, stopping at lines, node ends and option sets until the next interaction.
 * Commands go to DialogueCommandsManager with this object as their API, and helpers such as
 * PickRandomLine, PickRandomPath and MoveToLocation then read or replace the same runner. The
 * public request flags are signals between command handlers and the runner loop, and RestartDialog
 * clears most of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior.Conversation.DialogueCommands;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Reputation;
using Dornenor.Tiles;
using Dornenor.Trace;
using Yarn;
using RunnerResult = Yarn.Dialogue.RunnerResult;
using LineResult = Yarn.Dialogue.LineResult;
using NodeCompleteResult = Yarn.Dialogue.NodeCompleteResult;
using CommandResult = Yarn.Dialogue.CommandResult;
using OptionSetResult = Yarn.Dialogue.OptionSetResult;
using Logger = Plukit.Base.Logger;

namespace Dornenor.Behavior.Conversation
{
    /// <summary>
    /// Serves as the IDialogueCommandsApi handed to every command handler, so a handler can change
    /// variables, reputation, movement and the runner position while RunDialog is iterating over
    /// that handler.
    /// </summary>
    public class DialogueState : IDialogueCommandsApi, IDisposable
    {
        /// <summary>
        /// Default start node, and the fallback when a node completion names no next node.
        /// ResumeProgress treats a saved stage equal to this as nothing to resume.
        /// </summary>
        private const string StartDialog = "Start";

        /// <summary>
        /// Set when an option set is shown. RunDialog and PollPlayerChoice clear it once they
        /// consume a choice, and RestartDialog clears it.
        /// </summary>
        public bool WaitingOnOptionChoice { get; set; }
        public bool DialogueOver { get; private set; }
        /// <summary>
        /// When set, RunDialog stops after the next node completion, and the player is not released
        /// when the runner ends.
        /// </summary>
        public bool PickRandomPoolRequested { get; set; }
        public bool RequestPrimaryPersonalityDialogue { get; set; }
        /// <summary>
        /// When set, the player is not released from the conversation lock when the runner reaches
        /// its end.
        /// </summary>
        public bool TransitionToNewRequested { get; set; }
        public bool RequestUpdateStorage { get; set; }
        public bool GoToDialogueRequested { get; set; }
        /// <summary>
        /// While set, RunDialog leaves its loop before advancing the runner, so the conversation
        /// halts until RestartDialog clears it.
        /// </summary>
        public bool GetQuestRequested { get; set; }
        public Dornenor.Logic.Entity PlayerEntity { get { return this._playerEntity; } }
        /// <summary>
        /// When true, lines are sent for typewriter display and RunDialog pauses until the client
        /// reports the line finished. Node completions then carry on without pausing.
        /// </summary>
        public bool TypeWriterMode { get; set; }
        /// <summary>
        /// One-shot flag that lets RunDialog continue past a node completion or an option set
        /// instead of stopping there. It resets after one use.
        /// </summary>
        public bool MoveImmediatelyToNext { get; set; }
        public bool ShowQuestRepNotification { get; set; }
        /// <summary>
        /// One-shot flag. The next option set is shown in random order, and then the flag resets.
        /// </summary>
        public bool ShuffleNextOptions { get; set; }
        public ISpeaker Speaker { get { return this._speaker; } }

        /// <summary>
        /// Write-only. A command handler sets it to make RunDialog stop once that command's
        /// sequence ends. RunDialog clears it when it does so.
        /// </summary>
        public bool Timeout { set { this._timeout = value; } }
        public bool StoreDialogue { get { return this._storeDialogue; } }

        /// <summary>
        /// Yarn dialogue built over _dialogContinuity. Node sets are loaded into it and runners are
        /// started from it.
        /// </summary>
        protected readonly Dialogue _dialogue;
        private DialogueSpecification _activeDialogue;
        /// <summary>
        /// Variable store for this conversation. Per-speaker values live under the stateLocation
        /// blob, and player-wide values live in the shared "dialoguePlayerVars" blob.
        /// </summary>
        protected readonly BlobYarnVariableStore _dialogContinuity;
        public EntityId Id;
        protected readonly Entity _playerEntity;
        /// <summary>
        /// Enumerator over the current Yarn run. It is null until the first restart and again after
        /// the run ends. Its Current is the result that RunDialog, PollPlayerChoice and the
        /// random-pick helpers read.
        /// </summary>
        private IEnumerator<RunnerResult> _dialogRunner;
        protected readonly ISpeaker _speaker;
        private bool _timeout;
        /// <summary>
        /// Hash and parameters of the most recent line. They are sent with each option set so the
        /// client can show the prompt again beside the choices.
        /// </summary>
        private string _lastLine;
        private NotificationParams _lastLineParams;
        /// <summary>
        /// True after a typewriter line is sent. Interact uses it to finish that line at once if
        /// the client has not finished typing it yet.
        /// </summary>
        private bool _waitingForComplete;
        private bool _storeDialogue;
        /// <summary>
        /// Selects the daily-quest journal form. SetStoringOfDailyQuestDialogue enables it and
        /// turns off the regular form.
        /// </summary>
        private bool _storeDailyDialogue;
        private int _dailyQuestExpiry;

        /// <summary>
        /// Ray state passed by ref to CanSeePlayer, so terrain ray queries can reuse cached state
        /// between ticks of a walk.
        /// </summary>
        private EntityUniverseFacade.RayQuery _eyeRayCacheQuery;
        private EntityUniverseFacade.TerrainRayResult _eyeRayCacheResult;

        /// <summary>
        /// Read-and-clear. It returns true once for each journal update and resets the journal's
        /// flag so the same update is not reported twice.
        /// </summary>
        public bool JournalUpdated()
        {
            if (this._playerEntity.PlayerEntityLogic.Journal.JournalUpdated)
            {
                this._playerEntity.PlayerEntityLogic.Journal.JournalUpdated = false;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Matches '$' followed by the shortest run of characters up to the first ';'. For example,
        /// "Hi $name;!" yields "$name;".
        /// </summary>
        private readonly Regex argRegex = new Regex(@"\$(.*?);");
        /// <summary>
        /// Option hashes in display order, which may be shuffled. A player's choice index refers to
        /// this list.
        /// </summary>
        private readonly List<string> _options = new List<string>();
        /// <summary>
        /// Parameters for each entry of _options, at the same index.
        /// </summary>
        private readonly List<NotificationParams> _optionArgs = new List<NotificationParams>();
        /// <summary>
        /// Quest concluded in the player's quest log when the runner reaches its end.
        /// </summary>
        private QuestDefinition _concludeQuestOnDialogueEnd;
        /// <summary>
        /// Current walk speed boost passed to WalkQuickly. MoveToInner clamps it between zero and a
        /// cap that depends on distance.
        /// </summary>
        private double _speedBoost;
        /// <summary>
        /// Timestep of the previous walk tick. Boost changes scale with the steps elapsed since
        /// then.
        /// </summary>
        private Timestep _speedUpTimestep;
        private const string CurrencySymbol = "₱";
        /// <summary>
        /// Next-node name from the latest node completion, with "Start" as the fallback.
        /// RestartCurrentNode, RestartLastDialog and the SaveProgress default all use it.
        /// </summary>
        private string _lastStage = "Start";
        /// <summary>
        /// Parallel candidate lists for PickRandomLine. PickRandomPath reuses _randomLines for node
        /// names.
        /// </summary>
        private readonly List<string> _randomLines = new List<string>();
        private readonly List<string> _randomLineHashes = new List<string>();
        /// <summary>
        /// Cloned stacks waiting to be sent in one mail by CreateItemMailForUndroppedItems.
        /// </summary>
        private readonly Lyst<ItemStack> _itemsToGiveViaMail = new Lyst<ItemStack>();
        private string _questForStoring = "";
        private string _dailyQuestTitle = "";
        /// <summary>
        /// Step at which the current walk began. An interaction can interrupt the walk only after
        /// three seconds of walking.
        /// </summary>
        private Timestep _startMovingTimeStep;

        /// <summary>
        /// Scratch lists passed to the terrain ray query in CanSeePlayer.
        /// </summary>
        private readonly Lyst<Vector3I> _pathCache = new Lyst<Vector3I>();
        private readonly Lyst<Vector3I> _thickPathCache = new Lyst<Vector3I>();
        private readonly Lyst<Tile> _tilesCache = new Lyst<Tile>();

        /// <summary>
        /// Looks up the specification by code in the dialogue database, then loads it.
        /// </summary>
        public DialogueState(ISpeaker speaker, Entity player, string stateLocation, string dialogueCode)
            : this(speaker, player, stateLocation, GameContext.DialogueDatabase.GetDialogue(dialogueCode)) { }

        /// <summary>
        /// Builds the state first and then loads the dialogue, so the runner starts at "Start".
        /// </summary>
        public DialogueState(ISpeaker speaker, Entity player, string stateLocation, DialogueSpecification dialogue)
            : this(speaker, player, stateLocation)
        {
            LoadDialogue(dialogue);
        }

        /// <summary>
        /// Builds the variable store and the Yarn dialogue without loading any nodes. The runner
        /// stays null until LoadDialogue or RestartDialog runs, and RunDialog creates it on demand.
        /// </summary>
        public DialogueState(ISpeaker speaker, Entity player, string stateLocation)
        {
            Id = player.Id;
            this._playerEntity = player;
            this._speaker = speaker;

            var blobStorage = player.PlayerEntityLogic.Storage;

            // Per-speaker variables live under "persistent/<stateLocation>". Player-wide dialogue
            // variables live under "persistent/dialoguePlayerVars".
            var blob = blobStorage.Get().FetchBlob("persistent").FetchBlob(stateLocation);
            var playerBlob = blobStorage.Get().FetchBlob("persistent").FetchBlob("dialoguePlayerVars");

            this._dialogContinuity = new BlobYarnVariableStore(player, blob.FetchBlob("yarnVariables"), playerBlob, blobStorage);
            // The built-in variables are rewritten on every construction without flushing, so
            // scripts always see the current name, day, tutorial and ownership state.
            this._dialogContinuity.SetValue("$name", new Value(speaker.GetNameCode()), false);
            this._dialogContinuity.SetValue("$via_quest", new Value(speaker.WasViaArrivalQuest()), false);
            this._dialogContinuity.SetValue("$playername", new Value(player.PlayerEntityLogic.DisplayName()), false);
            this._dialogContinuity.SetValue("$playerusername", new Value(player.PlayerEntityLogic.GetUsername()), false);
            this._dialogContinuity.SetValue("$currency", new Value(CurrencySymbol), false);
            this._dialogContinuity.SetValue("$is_license_owner", new Value(player.PlayerEntityLogic.IsFarmLicenseOwner), false);
            this._dialogContinuity.SetValue("$has_completed_tutorial", new Value(player.PlayerEntityLogic.HasCompletedTutorial), false);
            this._dialogContinuity.SetValue("$day", new Value(this._speaker.GetVillage().VillageDirector.UniverseFacade.DayNightCycle().Day), false);
            this._dialogContinuity.SetValue("$Cirahna_saved", new Value(this._speaker.GetVillage().CirahnaSaved), false);
            this._dialogContinuity.SetValue("$Staying_Still", new Value(this._speaker.GetStayingStill()), false);
            this._dialogContinuity.SetValue("$walkingInterrupted", new Value(false), false);

            // The Dialogue is created after seeding, so its first run already sees these
            // variables.
            this._dialogue = new Dialogue(this._dialogContinuity);

            // Yarn debug output goes to the empty LogDebugMessage and is dropped. Errors are
            // logged with a "yarn.error:" prefix.
            this._dialogue.LogDebugMessage = LogDebugMessage;
            this._dialogue.LogErrorMessage = LogErrorMessage;

            // Runs after both player and speaker are assigned, because it reads and writes
            // reputation through them.
            CapReputationLevel();
        }

        /// <summary>
        /// Points the existing variable store at another location's blobs while keeping the same
        /// Dialogue and runner.
        /// </summary>
        public void ResetStorage(Entity player, string stateLocation)
        {
            var blobStorage = player.PlayerEntityLogic.Storage;

            var blob = blobStorage.Get().FetchBlob("persistent").FetchBlob(stateLocation);
            var playerBlob = blobStorage.Get().FetchBlob("persistent").FetchBlob("dialoguePlayerVars");

            this._dialogContinuity.ResetStorage(blob.FetchBlob("yarnVariables"), playerBlob, blobStorage);
        }

        /// <summary>
        /// Adds the specification's nodes to the Dialogue without unloading the nodes already
        /// loaded, resets the request flags and starts a new runner at "Start".
        /// </summary>
        public void LoadDialogue(DialogueSpecification dialogue)
        {
            Logger.WriteLine("Loading Dialogue Specification: " + dialogue.Code);
            this._activeDialogue = dialogue;
            GameContext.DialogueDatabase.Load(this._dialogue, dialogue);
            DialogueOver = false;
            PickRandomPoolRequested = false;
            ShowQuestRepNotification = true;
            RestartDialog();
        }

        /// <summary>
        /// Stops the current run and unloads every node before loading, so only the new
        /// specification's nodes remain in the Dialogue.
        /// </summary>
        public void LoadNewDialogue(DialogueSpecification dialogue)
        {
            Logger.WriteLine("Loading new Dialogue Specification: " + dialogue.Code);
            this._activeDialogue = dialogue;
            this._dialogue.Stop();
            this._dialogue.UnloadAll(true);
            GameContext.DialogueDatabase.Load(this._dialogue, dialogue);
            DialogueOver = false;
            PickRandomPoolRequested = false;
            ShowQuestRepNotification = true;
            RestartDialog();
        }

        /// <summary>
        /// True once the script has set $said_hi to a positive number.
        /// </summary>
        public bool HasGreetedPlayer()
        {
            return this._dialogContinuity.GetValue("$said_hi").AsNumber > 0;
        }

        /// <summary>
        /// Returns true when the player or speaker is missing or the player is disposed. When the
        /// player is talking to a different partner, it returns false without polling, so cancel
        /// input is consumed only for this speaker.
        /// </summary>
        public bool CancelRequested()
        {
            if (this._playerEntity == null || this._speaker == null)
            {
                return true;
            }

            if (this._playerEntity.IsDisposed)
            {
                return true;
            }

            if (this._playerEntity.PlayerEntityLogic == null) throw new NullReferenceException("_playerEntity.PlayerEntityLogic");

            var speakerEntity = this._speaker.Entity();
            if (speakerEntity == null) throw new NullReferenceException("speakerEntity");
            if (this._playerEntity.PlayerEntityLogic.ConversationPartner != speakerEntity.Id)
            {
                return false;
            }

            return this._playerEntity.PlayerEntityLogic.PollDialogueCancel();
        }

        /// <summary>
        /// Consumes a pending choice made by the player. The shown index is mapped back to the
        /// runner's own order by finding the option's hash in optionLocalisationHashes. For
        /// example, runner hashes [A,B,C] shown as [C,A,B] mean choice 0 selects index 2.
        /// </summary>
        public bool PollPlayerChoice()
        {
            if (this._dialogRunner == null)
            {
                return false;
            }

            int choice;
            if (this._playerEntity.PlayerEntityLogic.TryConsumeDialogueChoice(out choice))
            {
                // If the runner is not at an option set, the choice becomes a dismissal. With a
                // debugger attached, it throws instead.
                if ((this._dialogRunner.Current as OptionSetResult) == null)
                {

                    if (Debugger.IsAttached) throw new Exception("There was no Option set Result. Even though poll player choice was run.");
                    choice = -1;
                    
                }

                // -1 closes the menu but keeps the player locked and does not advance the runner.
                // In typewriter mode, an empty Say clears the speech bubble.
                if (choice == -1)
                {
                    this._playerEntity.PlayerEntityLogic.StopShowingDialogueOptions();
                    this._playerEntity.PlayerEntityLogic.SetLockedInConversation();
                    this._playerEntity.PlayerEntityLogic.SelectDialogueChoice(-1);

                    if (this.TypeWriterMode)
                        this._speaker.Say(string.Empty, NotificationParams.EmptyParams, false, this._playerEntity.Id);

                    return true;
                }

                // An out-of-range index is logged and false is returned. The choice has already
                // been consumed.
                if (choice >= this._options.Count)
                {
                    Logger.WriteLine("Dialogue choice index out of range: " + choice);
                    Logger.WriteLine("Available options: ");
                    foreach (var s in this._options)
                    {
                        Logger.WriteLine(s);
                    }

                    if (Debugger.IsAttached)
                    {
                        throw new ArgumentOutOfRangeException("Dialogue choice index out of range: " + choice);
                    }

                    return false;
                }

                var oos = (this._dialogRunner.Current as OptionSetResult);
                int trueChoice = oos.optionLocalisationHashes.options.IndexOf(this._options[choice]);

                // The chosen option is written to the journal under the player's username, with
                // the dialogue code prefixed to the option hash.
                if (this._storeDialogue)
                    this._playerEntity.PlayerEntityLogic.Journal.AddLine(this._speaker.GetNameCode(),
                    this._playerEntity.PlayerEntityLogic.GetUsername(),
                    this._speaker.GetCode(),
                    this._activeDialogue.Code + "." + this._options[choice],
                    this._optionArgs[choice], this._questForStoring);
                else if (this._storeDailyDialogue)
                    this._playerEntity.PlayerEntityLogic.Journal.AddDailyLine(this._questForStoring, this._dailyQuestTitle, this._dailyQuestExpiry, this._playerEntity.PlayerEntityLogic.GetUsername(),
                    this._speaker.GetCode(),
                    this._activeDialogue.Code + "." + this._options[choice],
                    this._optionArgs[choice]);

                // The selection is sent to Yarn and the runner is moved past the option set, so
                // the next RunDialog call continues from the chosen branch.
                if (!(trueChoice == -1)) oos.setSelectedOptionDelegate.Invoke(trueChoice);
                else throw new Exception();
                this.WaitingOnOptionChoice = false;
                this._playerEntity.PlayerEntityLogic.StopShowingDialogueOptions();
                this._dialogRunner.MoveNext();
                return true;
            }

            return false;
        }

        public void SetQuestVariable(string variable, string value)
        {
            this._dialogContinuity.SetValue(variable, new Value(value), false);
        }

        public void ConcludeQuestOnDialogueEnd(QuestDefinition q)
        {
            this._concludeQuestOnDialogueEnd = q;
        }

        /// <summary>
        /// Resolves the waypoint code to a kind and asks the speaker for a nearby waypoint of that
        /// kind. When none exists, it relocks the player and returns null, and MoveToLocation then
        /// returns an empty sequence.
        /// </summary>
        private Waypoint FindWaypoint(string waypointCode)
        {
            var waypointKind = GameContext.WaypointDatabase.Get(waypointCode);
            var waypoint = this._speaker.FindNearbyWaypoint(waypointKind, false, false);
            if (waypoint == null)
            {
                this._playerEntity.PlayerEntityLogic.SetLockedInConversation();
                Console.WriteLine("No waypoint found, breaking.");
                return null;
            }

            Console.WriteLine("Waypoint found at: " + waypoint.Position);
            return waypoint;
        }

        /// <summary>
        /// Walk coroutine that yields one timestep per tick. It starts a path walk, adjusts the
        /// speed boost each tick, can pause and wave until the player catches up, and can stop
        /// early on interaction. Each exit path except a disposed player ends by yielding a step
        /// far past the current one.
        /// </summary>
        private IEnumerable<Timestep> MoveToInner(Waypoint waypoint, bool keepPlayerInSight, bool speedUpWhenPlayerNearby, bool allowInterruption)
        {
            if (waypoint == null) throw new ArgumentNullException("waypoint");
            if (this._playerEntity == null) throw new Exception("_playerEntity is null");
            // If the player is already gone, the walk is skipped and only the speaker's
            // interactions are cleared.
            if (this._playerEntity.IsDisposed) { this._speaker.ClearInteractions(); yield break; }

            this._playerEntity.PlayerEntityLogic.SetLockedInConversation();

            var walkParameters = new WalkParameters
            {
                Slow = false,
                Unimportant = false,
                Wandering = false,
            };

            if (this._speaker == null) throw new Exception("_speaker is null");
            if (this._speaker.IsExpired()) throw new Exception("_speaker is expired");

            this._speaker.WalkPath(new PathWalkTarget(waypoint.Position), waypoint, walkParameters, double.MaxValue);


            // The boost starts from the villager's current boost, so a walk that was already fast
            // does not restart from zero.
            this._speedBoost = this._speaker.GetVillage().GetVillager(Speaker.GetID()).EntityLogic.GetSpeedBoost();
            this._speedUpTimestep = this._speaker.GetStep();
            this._startMovingTimeStep = this._speaker.GetStep();
            // Clears interactions so that clicks made before the walk began cannot count as an
            // interruption.
            this._speaker.ClearInteractions();

            // Resets $walkingInterrupted so the script can later tell whether this walk was cut
            // short.
            this.SetDialogueVariable("$walkingInterrupted", new Value(false), false);

            while (this._speaker.IsFollowingPath())
            {
                if (this._playerEntity == null) throw new Exception("_playerEntity is null");
                if (this._playerEntity.IsDisposed)
                {
                    break;
                }

                if (this._playerEntity.Physics == null) throw new Exception("_playerEntity.Physics is null");
                if (this._speaker == null) throw new Exception("_speaker is null");
                if (this._speaker.IsExpired()) throw new Exception("_speaker is expired");
                if (this._speaker.Physics() == null) throw new Exception("_speaker.Physics() is null");

                // delta is the offset from the player to the speaker. deltaToEnd is the offset
                // from the player to the path's end target.
                var delta = this._speaker.Physics().Position - PlayerPosition();
                var walkingTowardsPlayer = this.WalkingTowardsPlayer();
                var deltaToEnd = this._speaker.PathEndTarget() - PlayerPosition();

                var timeStep = this._speaker.GetStep();
                // Steps elapsed since the previous tick. Boost gain and decay are proportional to
                // it.
                var stepDelta = timeStep - this._speedUpTimestep;
                this._speedUpTimestep = timeStep;

                // The boost grows while the speaker heads toward the player or the player is close
                // by, unless the player is already near the destination. Otherwise the boost
                // decays at NpcSlowDownRate times the gain rate.
                if (speedUpWhenPlayerNearby)
                {
                    var speedBoostRate = stepDelta / Constants.NpcPlayerWalkingSpeedBoostRate;
                    if (walkingTowardsPlayer || delta.Length() < Constants.NpcPlayerSpeedBoostArea)
                    {
                        if (deltaToEnd.Length() > Constants.NpcDestinationSlowDownDistance)
                            this._speedBoost += speedBoostRate;
                    }
                    else
                    {
                        this._speedBoost -= speedBoostRate * Constants.NpcSlowDownRate;
                    }

                    // Cap formula: a player at distance d from the end gives (d −
                    // NpcDestinationSlowDownByDistance) / NpcDestinationSlowDownDistance, clamped
                    // to [0,1]. At or inside the offset the cap is 0. Half a slowdown distance
                    // beyond the offset gives 0.5.
                    var maxSpeedBoost = ((deltaToEnd.Length() - Constants.NpcDestinationSlowDownByDistance) / Constants.NpcDestinationSlowDownDistance).Clamp(0.0d, 1.0d);
                    this._speedBoost = this._speedBoost.Clamp(0.0d, maxSpeedBoost);
                }
                // Applied every tick, so without speedUpWhenPlayerNearby the starting boost stays
                // as it was.
                this._speaker.WalkQuickly(this._speedBoost);

                if (keepPlayerInSight)
                {
                    // The walk pauses when the player is beyond the keep-in-sight distance, or is
                    // beyond the slowdown distance, cannot be seen and is not being approached.
                    if (delta.Length() >= Constants.NpcKeepPlayerInSightMaxDistance ||
                        (delta.Length() > Constants.NpcDestinationSlowDownDistance && !CanSeePlayer(this.PlayerEntity, this._speaker, this._pathCache, this._tilesCache, this._thickPathCache, ref this._eyeRayCacheQuery, ref this._eyeRayCacheResult) && !walkingTowardsPlayer))
                    {
                        this._speaker.PauseFollowingPath();

                        // The speaker waves again only after the previous wave's emote duration
                        // has passed, since Emote's return value is added to the current step.
                        var waveTimeout = Timestep.Null;

                        // Same test as the pause condition. delta is refreshed each tick so the
                        // loop ends once the player comes back.
                        while (delta.Length() >= Constants.NpcKeepPlayerInSightMaxDistance ||
                            (delta.Length() > Constants.NpcDestinationSlowDownDistance && !CanSeePlayer(this.PlayerEntity, this._speaker, this._pathCache, this._tilesCache, this._thickPathCache, ref this._eyeRayCacheQuery, ref this._eyeRayCacheResult) && !this.WalkingTowardsPlayer()))
                        {
                            if (waveTimeout < this._speaker.GetStep())
                            {
                                waveTimeout = this._speaker.GetStep() + this._speaker.Emote("dornenor.emote.Wave");
                            }

                            delta = this._speaker.Physics().Position - PlayerPosition();
                            yield return this._speaker.GetStep() + 1;

                            if (this._playerEntity.IsDisposed)
                            {
                                break;
                            }
                        }

                        // A player who left during the pause also ends the walk.
                        if (this._playerEntity.IsDisposed)
                        {
                            break;
                        }

                        // The walk resumes with a zero boost, so the speaker accelerates again
                        // from rest.
                        this._speaker.ResumeFollowingPath();
                        this._speedBoost = 0;
                        this._speedUpTimestep = this._speaker.GetStep();
                    }
                }

                if (allowInterruption)
                {
                    // An interruption counts only after three seconds of walking.
                    // PeekWasInteracted reads the interaction without consuming it. The speaker
                    // stops, $walkingInterrupted is set true, and any pending typewriter wait is
                    // dropped.
                    if (this._startMovingTimeStep + 3 * Constants.TimestepsPerSecond < this._speaker.GetStep() && this._speaker.PeekWasInteracted(this.PlayerEntity.Id))
                    {
                        this._speedBoost = 0;
                        this._speaker.WalkQuickly(this._speedBoost);
                        this._speaker.Stop();
                        this._speaker.StopFollowingPath();
                        yield return this._speaker.GetStep() + 50000L;
                        this.SetDialogueVariable("$walkingInterrupted", new Value(true), false);
                        this._waitingForComplete = false;

                        yield break;
                    }
                }

                yield return this._speaker.GetStep() + 1;
            }

            // On arrival or a broken loop, the speaker is stopped and interactions are cleared
            // before the final yield.
            this._speedBoost = 0;
            this._speaker.WalkQuickly(this._speedBoost);
            this._speaker.Stop();
            this._speaker.ClearInteractions();
            yield return this._speaker.GetStep() + 50000L;
        }

        /// <summary>
        /// Returns true when the next path point is closer to the player's mouth than the speaker
        /// is, using squared distances. For example, a speaker 10 units away heading to a point 8
        /// units away returns true. It returns false when no path is being followed.
        /// </summary>
        private bool WalkingTowardsPlayer()
        {
            if (!this._speaker.IsFollowingPath())
            {
                return false;
            }

            var speakerPosition = this._speaker.Physics().Position;
            var playerPosition = this._playerEntity.MouthLocation();
            var nextPathTarget = this._speaker.NextPathTarget();

            return (nextPathTarget - playerPosition).LengthSquared() < (speakerPosition - playerPosition).LengthSquared();
        }

        /// <summary>
        /// Restarts the runner at the last reported node, provided the player still exists. The
        /// player is relocked and the menu hidden only when they have no partner or are talking to
        /// this speaker.
        /// </summary>
        public void RestartCurrentNode()
        {
            Entity playerEntity;
            if (!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(this.Id, out playerEntity)) return;
            this.WaitingOnOptionChoice = false;
            this.RestartDialog(this._lastStage);
            if (playerEntity.PlayerEntityLogic.ConversationPartner.IsNull() || playerEntity.PlayerEntityLogic.ConversationPartner == this._speaker.Entity().Id)
            {
                playerEntity.PlayerEntityLogic.SetLockedInConversation();
                playerEntity.PlayerEntityLogic.StopShowingDialogueOptions();
            }

            if (this.TypeWriterMode)
            {
                this._speaker.Say(string.Empty, NotificationParams.EmptyParams, false, playerEntity.Id);
            }
        }

        private void LogErrorMessage(string message)
        {
            Logger.WriteLine("yarn.error: " + message);
        }

        private void LogDebugMessage(string message)
        {

        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Entry point for each player interaction. If a typewriter line is still being typed, the
        /// interaction only finishes it. The next interaction then advances the dialogue through
        /// RunDialog.
        /// </summary>
        public IEnumerable<Timestep> Interact()
        {
            // With a missing player or speaker, the typewriter wait is dropped before it is
            // checked.
            if (this._playerEntity == null || this._speaker == null)
            {
                this._waitingForComplete = false;
            }

            if (this._waitingForComplete)
            {
                if (!this._playerEntity.PlayerEntityLogic.PollTypeWriterFinished(this._speaker.Entity().Id))
                {
                    this._waitingForComplete = false;
                    return this.ImmediateCompleteLine();
                }
            }

            this._waitingForComplete = false;

            return this.RunDialog();
        }

        private IEnumerable<Timestep> ImmediateCompleteLine()
        {
            this._speaker.CompleteDialogueLine();
            yield break;
        }

        /// <summary>
        /// Dialogue coroutine. Each loop pass advances the runner once and handles one result, so a
        /// call runs until a line, node end or option set needs the player, or until the run ends.
        /// Yields come from command handlers and the night-transition wait.
        /// </summary>
        private IEnumerable<Timestep> RunDialog()
        {
            Entity playerEntity;
            if (!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(this.Id, out playerEntity))
            {
                yield break;
            }

            // Talk progress is registered on every call, not once per conversation.
            playerEntity.Achievements.RegisterTalkToProgress(this._speaker.GetName());

            // A choice left pending from an option set selects the option whose text is
            // "Interact". If no option has that text, the runner restarts at the last node. With
            // no choice pending, the call ends and the menu stays open.
            if (this.WaitingOnOptionChoice)
            {
                int choice;
                if (playerEntity.PlayerEntityLogic.TryConsumeDialogueChoice(out choice))
                {
                    this.WaitingOnOptionChoice = false;
                    var os = this._dialogRunner.Current as OptionSetResult;
                    if (os == null) throw new Exception();

                    int option = os.options.options.IndexOf("Interact");
                    if (!(option == -1)) os.setSelectedOptionDelegate.Invoke(option);
                    else
                    {
                        this.RestartDialog(this._lastStage);
                        yield break;
                    }
                }
                else
                {
                    yield break;
                }
            }

            while (true)
            {
                // Stops while a typewriter line is pending or a quest request is in flight.
                if (this._waitingForComplete || GetQuestRequested)
                {
                    yield break;
                }

                // Only the runner advance sits inside the try. C# forbids yield return inside a
                // try block that has a catch clause, so the yields come after it.
                try
                {
                    // With no runner yet, the run starts at "Start". The call ends if that start
                    // produces no result.
                    if (this._dialogRunner == null)
                    {
                        this.RestartDialog();
                        if (this._dialogRunner == null || !this._dialogRunner.MoveNext())
                        {
                            yield break;
                        }
                    }
                    else
                    {
                        if (!this._dialogRunner.MoveNext())
                        {
                            // At the end of the run, a player still locked is released, but only
                            // when no transition or random pool is pending and the player's
                            // partner is none or this speaker.
                            DialogueOver = true;

                            if (playerEntity.PlayerEntityLogic.LockedInConversation && !TransitionToNewRequested && !PickRandomPoolRequested)
                            {
                                if (playerEntity.PlayerEntityLogic.ConversationPartner.IsNull() || playerEntity.PlayerEntityLogic.ConversationPartner == this._speaker.Entity().Id)
                                {
                                    Logger.WriteLine("Reached the end of the current dialogue, but the player was still stuck in conversation. Releasing them from conversation.");
                                    ReleasePlayerInConversationCommand.ReleasePlayer(playerEntity, this._speaker);
                                }
                                else
                                {
                                    Logger.WriteLine("Ending conversation, but player is conversing with another. Not releasing conversation lock.");
                                }
                            }

                            // The runner is disposed and set to null, so the next call starts
                            // again from "Start". The pending quest is concluded after that.
                            this._dialogRunner.Dispose();
                            this._dialogRunner = null;

                            if (this._concludeQuestOnDialogueEnd != null)
                            {
                                playerEntity.PlayerEntityLogic.QuestLog.ConcludeQuest(this._concludeQuestOnDialogueEnd);
                            }

                            yield break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are rethrown with the dialogue code attached, to identify which
                    // specification broke.
                    if (this._activeDialogue == null) throw new Exception("Exception while running Yarn Dialogue for dialogue 'null'");

                    throw new Exception("Exception while running Yarn Dialogue for dialogue '" + this._activeDialogue.Code + "'.", e);
                }
                
                // Dialogue waits during a night transition, polling every 1000 steps.
                while (ServerContext.VillageDirector.UniverseFacade.NightTransitionActive())
                    yield return _speaker.GetStep() + 1000;

                // The player may have left during the wait.
                if (!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(Id, out playerEntity))
                    yield break;
                
                var r = this._dialogRunner.Current;

                var lr = r as LineResult;
                var nc = r as NodeCompleteResult;
                var cr = r as CommandResult;
                var os = r as OptionSetResult;
                if (lr != null)
                {
                    // Lines must arrive as localisation hashes starting with "line:". Any other
                    // form throws with the dialogue code and line.
                    string line = lr.localisationHash;
                    if (!line.StartsWith("line:")) throw new Exception("Untranslated dialogue file: " + this._activeDialogue.Code + " line: " + line);

                    this._lastLine = line;
                    // Parameters are built from the raw line text, because the hash carries no
                    // "$name;" tokens.
                    NotificationParams args = this.CreateParamsFromLine(lr.line.text);
                    this._lastLineParams = args;
                    // The translation key is the dialogue code plus the hash, for example
                    // "<code>.line:<id>".
                    string tline = this._activeDialogue.Code + "." + line;

                    if (this._storeDialogue)
                        playerEntity.PlayerEntityLogic.Journal.AddLine(this._speaker.GetNameCode(), this._speaker.GetNameCode(), this._speaker.GetCode(), tline, args, this._questForStoring);
                    else if (this._storeDailyDialogue)
                        playerEntity.PlayerEntityLogic.Journal.AddDailyLine(this._questForStoring, this._dailyQuestTitle, this._dailyQuestExpiry, this._speaker.GetNameCode(), this._speaker.GetCode(), tline, args);

                    this._speaker.Say(tline, args, this.TypeWriterMode, this._playerEntity.Id);
                    this._speaker.ClearCompleteDialogueLine();
                    Logger.WriteLine("LR:" + line);
                    // In typewriter mode, the call stops here and Interact later either completes
                    // the line or moves on.
                    if (this.TypeWriterMode)
                    {
                        this._waitingForComplete = true;
                        playerEntity.PlayerEntityLogic.PollTypeWriterFinished(this._speaker.Entity().Id);
                        yield break;
                    }
                }
                else if (nc != null)
                {
                    Logger.WriteLine("NC:" + nc.nextNode);
                    // A null next node, meaning the end, is stored as "Start". Storage is flushed
                    // at every node boundary so variable changes persist.
                    this._lastStage = nc.nextNode;

                    playerEntity.PlayerEntityLogic.Storage.Flush();

                    if (this._lastStage == null)
                        this._lastStage = StartDialog;

                    // Without MoveImmediatelyToNext or typewriter mode, the conversation pauses at
                    // each node boundary until the next interaction.
                    if (!this.MoveImmediatelyToNext && !this.TypeWriterMode)
                    {
                        yield break;
                    }

                    this.MoveImmediatelyToNext = false;

                    if (this.PickRandomPoolRequested)
                        yield break;
                }
                else if (cr != null)
                {
                    Logger.WriteLine("CR:" + cr.command.text);
                    // The command text is split on spaces into the command name and its arguments,
                    // for DialogueCommandsManager.
                    var args = cr.command.text.Split(' ');

                    foreach (var nextTimestep in GameContext.DialogueCommandsManager.Handle(args, this))
                    {
                        // Each timestep a handler yields extends the player's dialogue timeout,
                        // never shortening it, before it is passed up to the caller.
                        this.SetPlayerDialogueTimeout(nextTimestep);
                        yield return nextTimestep;

                        if (this._playerEntity == null)
                        {
                            Logger.WriteLine("Player entity became null after waiting, exiting dialogue early.");
                            break;
                        }

                        if (this._speaker == null)
                        {
                            Logger.WriteLine("Speaker became null after waiting, exiting dialogue early.");
                            break;
                        }
                    }

                    // A handler that set Timeout stops the loop after its command, and the flag is
                    // cleared for the next command.
                    if (this._timeout)
                    {
                        this._timeout = false;
                        yield break;
                    }

                    Entity player;
                    // The player may have left during the command's waits.
                    if (!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(this.Id, out player))
                        yield break;
                }
                else if (os != null)
                {
                    // _options holds localisation hashes and _optionArgs holds parameters from the
                    // option texts, both in runner order. When shuffled below, _optionArgs is
                    // rebuilt in the shuffled order so each argument stays with its option.
                    this._options.Clear();
                    this._options.AddRange(os.optionLocalisationHashes.options);
                    this._optionArgs.Clear();
                    foreach (var opt in os.options.options)
                    {
                        this._optionArgs.Add(this.CreateParamsFromLine(opt));
                    }


                    // The shuffle order is used both for display and for choice indices.
                    // Parameters are found by mapping each hash back to its runner index, so a
                    // repeated hash maps to its first occurrence.
                    if (this.ShuffleNextOptions)
                    {
                        this.ShuffleNextOptions = false;
                        GameContext.RandomSource.Shuffle(this._options);
                        this._optionArgs.Clear();
                        foreach (var hash in this._options)
                        {
                            this._optionArgs.Add(this.CreateParamsFromLine(os.options.options[os.optionLocalisationHashes.options.IndexOf(hash)]));
                        }
                    }

                    int dummyChoice;

                    // Discards any stale choice so that input given before this menu appeared is
                    // not applied to it.
                    playerEntity.PlayerEntityLogic.TryConsumeDialogueChoice(out dummyChoice);
                    playerEntity.PlayerEntityLogic.ShowDialogueOptions(this._activeDialogue.Code, this._lastLine, this._lastLineParams, this._options, this._optionArgs);
                    Console.WriteLine("OS:" + this._options.JoinStrings(","));
                    this.WaitingOnOptionChoice = true;
                    // The loop stops to wait for a choice unless told to move on at once.
                    if (!this.MoveImmediatelyToNext)
                    {
                        yield break;
                    }

                    this.MoveImmediatelyToNext = false;
                }
                else
                {
                    // Other result types are logged and skipped, and the loop advances again.
                    Console.WriteLine("UDS:" + r);
                    continue;
                }
            }
           
        }

        /// <summary>
        /// Sends the current option set to the client again, with the last line as its prompt,
        /// without touching the runner.
        /// </summary>
        public void ReshowOptions()
        {
            Entity playerEntity;
            if (!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(this.Id, out playerEntity)) return;
            playerEntity.PlayerEntityLogic.ShowDialogueOptions(this._activeDialogue.Code, this._lastLine, this._lastLineParams, this._options, this._optionArgs);
            Logger.WriteLine("Reshowing dialogue options to player.");
        }

        /// <summary>
        /// Only for a player locked in conversation. It sets the timeout to the current step and
        /// requests a dialogue pause up to then.
        /// </summary>
        public void SetPlayerDialogueTimeout()
        {
            if (this._playerEntity.PlayerEntityLogic == null || !this._playerEntity.PlayerEntityLogic.LockedInConversation) return;
            this._playerEntity.PlayerEntityLogic.SetDialogueTimeout(this._speaker.GetStep());
            this._speaker.GetVillage().VillageDirector.UniverseFacade.RequestDialoguePause(this._playerEntity.PlayerEntityLogic.Uid(), this._speaker.GetStep());
        }

        /// <summary>
        /// Only ever extends the timeout. For example, a stored timeout of 120 with a passed 100
        /// leaves both the timeout and the pause request unchanged.
        /// </summary>
        public void SetPlayerDialogueTimeout(Timestep timestep)
        {
            if (this._playerEntity.PlayerEntityLogic == null || !this._playerEntity.PlayerEntityLogic.LockedInConversation) return;
            if (this._playerEntity.PlayerEntityLogic.DialogueTimeoutTimestep < timestep)
            {
                this._playerEntity.PlayerEntityLogic.SetDialogueTimeout(timestep);
                this._speaker.GetVillage().VillageDirector.UniverseFacade.RequestDialoguePause(this._playerEntity.PlayerEntityLogic.Uid(), timestep);
            }
        }

        private NotificationParams CreateParamsFromLine(string line)
        {
            // Each "$name;" token in the text becomes one parameter, in order, and the trailing
            // ';' is stripped to give the variable name. Values equal to the item tag become item
            // translations, values starting "dornenor." become translation keys, and anything else
            // is literal text.
            var matches = this.argRegex.Matches(line);
            var args = new NotificationParams(matches.Count);
            for (int i = 0; i < matches.Count; i++)
            {
                string match = matches[i].ToString();
                // The name passed to the store keeps its leading '$', matching keys such as
                // "$name" that the constructor seeds. For example, "$item;" becomes "$item".
                match = match.Substring(0, match.Length - 1);
                string paramValue = this._dialogContinuity.GetValue(match).AsString;

                if (paramValue == Constants.DialogueItemTag)
                    args.SetItemTranslation(i, this._dialogContinuity.GetItemValue(match));
                else if (paramValue.StartsWith("dornenor."))
                    args.SetTranslation(i, paramValue);
                else
                    args.SetString(i, paramValue);
            }

            return args;
        }

        /// <summary>
        /// Non-quest gains are limited per day through the Yarn counters "$Gift_day" and
        /// "$Conversation_day", which reset when the game day changes. Quest gains skip the caps.
        /// An upward gain that would cross into a level whose required quests are incomplete stops
        /// just below that level.
        /// </summary>
        public void AdjustReputation(int value, ReputationSource source, bool showQuestRepNotification)
        {
            int adjustReputationValue = 0;
            if (source != ReputationSource.Quest)
            {
                var dayNight = this.Speaker.GetFacade().DayNightCycle();
                // $lastRepDay stores the day plus one, so a stored zero reads back as -1 and is
                // treated as never set.
                int lastDay = (int)this.GetDialogueVariable("$lastRepDay").AsNumber - 1;
                if (lastDay == -1)
                {
                    lastDay = dayNight.Day;
                    // A phase before TransitionPhase counts as the previous day. For example, day
                    // 5 before the transition gives 4, stored as 5.
                    if (dayNight.Phase < Constants.TransitionPhase) lastDay--;
                    Logger.WriteLine("Resetting rep as last day was null");
                    this.SetDialogueVariable("$lastRepDay", new Value(lastDay + 1), false);
                    this.SetDialogueVariable("$Conversation_day", new Value(0), false);
                    this.SetDialogueVariable("$Gift_day", new Value(0), true); 
                }
                else
                {
                    int newLastDay = dayNight.Day;
                    if (dayNight.Phase < Constants.TransitionPhase) newLastDay--;
                    if(lastDay != newLastDay)
                    {
                        Logger.WriteLine("Resetting rep as day passed");
                        this.SetDialogueVariable("$lastRepDay", new Value(newLastDay+1), false);
                        this.SetDialogueVariable("$Conversation_day", new Value(0), false);
                        this.SetDialogueVariable("$Gift_day", new Value(0), true);
                    }
                }
                // The counter name comes from the enum's text, for example "$Gift_day". Sources
                // other than Gift and Conversation reach the switch and throw.
                var conversationCap = (int)this.GetDialogueVariable("$" + source + "_day").AsNumber;
                int maxCap = 0;
                switch (source)
                {
                    case ReputationSource.Gift:
                        maxCap = this._speaker.OverrideGiftCap() ? Dornenor.Core.Constants.OverriddenMaxGiftRepPerDay : Dornenor.Core.Constants.MaxGiftRepPerDay;
                        break;
                    case ReputationSource.Conversation:
                        maxCap = this._speaker.CanGainRepThroughDialogue() ? Dornenor.Core.Constants.MaxConversationRepPerDay : 0;
                        break;
                    default:
                        throw new Exception("Invalid reputation source: " + source);
                }
                // For example, a cap of 10 with 7 used and a value of 5 gives 3, and the counter
                // becomes 10. A negative value passes through unchanged, and the counter is left
                // alone.
                adjustReputationValue = (Math.Min(maxCap - conversationCap, value));
                if (adjustReputationValue > 0)
                    this.SetDialogueVariable("$" + source + "_day", new Value(conversationCap + adjustReputationValue), true);
            }
            else
            {
                adjustReputationValue = value;
            }

            // A zero adjustment ends here. Only gifts show the cannot-increase notification to the
            // player.
            if (adjustReputationValue == 0)
            {
                if (source == ReputationSource.Gift)
                {
                    Notification notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.cantIncreaseRep", this._playerEntity.Step, NotificationParams.EmptyParams, false);
                    this._playerEntity.PlayerEntityLogic.ShowNotification(notif);
                }
                Logger.WriteLine("Can't increase any more today via: " + source);
                return;
            }

            var old = this._playerEntity.PlayerEntityLogic.GetReputation(this._speaker.GetNameCode());
            var oldLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(old);
            var newLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(old + adjustReputationValue);

            // Crossing upward into a non-negative level requires the level's quests. The first
            // incomplete quest stops the gain one short of the threshold. For example, old 45 and
            // a threshold of 50 give an adjustment of 4, for a total of 49.
            if (oldLevel.Threshold < newLevel.Threshold && !newLevel.Negative)
            {
                string[] questsNeeded;
                if (this._speaker.HasRequiredQuestsForReputationLevel(newLevel, out questsNeeded))
                {
                    foreach (var t in questsNeeded)
                    {
                        if (!this._playerEntity.PlayerEntityLogic.Journal.IsQuestComplete(t))
                        {
                            Logger.WriteLine("Can't increase reputation further until " + t + " is complete.");
                            if (showQuestRepNotification)
                            {
                                Notification notif = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.questBlocksRep", this._playerEntity.Step, NotificationParams.EmptyParams, false);
                                this._playerEntity.PlayerEntityLogic.ShowNotification(notif);
                            }
                            int adjustTo = newLevel.Threshold - old - 1;
                            if (adjustTo > 0)
                            {
                                this._playerEntity.PlayerEntityLogic
                                    .UpdateReputation(this._speaker.GetNameCode(), adjustTo);
                                this._speaker.SetHighestReputation(this._playerEntity.PlayerEntityLogic.GetReputation(this._speaker.GetNameCode()));
                            }
                            return;
                        }
                    }
                }

                // Speakers that accept gifts show the new level's expression, if it defines one.
                if (this._speaker.AcceptsGifts() && !newLevel.ReputationGainedExpression.IsNullOrEmpty())
                    BaseEffects.Expression(this._speaker.Entity(), newLevel.ReputationGainedExpression, Constants.DefaultExpressionDisplaySeconds);
            }

            Logger.WriteLine("Adjusting reputation (" + adjustReputationValue + "), total: " + (old + adjustReputationValue));
            // The adjustment is applied, and the speaker records the resulting total as its
            // highest reputation.
            this._playerEntity.PlayerEntityLogic.UpdateReputation(this._speaker.GetNameCode(), adjustReputationValue);
            this._speaker.SetHighestReputation(this._playerEntity.PlayerEntityLogic.GetReputation(this._speaker.GetNameCode()));
        }

        /// <summary>
        /// Lowers stored reputation until its level has no incomplete required quest. A blocked
        /// level drops the value to one below that level's threshold, then the lower level is
        /// checked too. For example, 120 in a blocked level starting at 100 becomes 99. The result
        /// is written even when unchanged.
        /// </summary>
        private void CapReputationLevel()
        {
            var old = this._playerEntity.PlayerEntityLogic.GetReputation(this._speaker.GetNameCode());
            while (true)
            {
                var oldLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(old);
                var blocked = false;

                string[] questsNeeded;
                if (this._speaker.HasRequiredQuestsForReputationLevel(oldLevel, out questsNeeded))
                {
                    foreach (var t in questsNeeded)
                    {
                        if (!this._playerEntity.PlayerEntityLogic.Journal.IsQuestComplete(t))
                        {
                            old = oldLevel.Threshold - 1;
                            blocked = true;
                            break;
                        }
                    }
                }

                if (!blocked)
                    break;
            }

            this._speaker.SetHighestReputation(old);
            this._playerEntity.PlayerEntityLogic.SetReputation(this._speaker.GetNameCode(), old);
        }

        public IDirectorUniverseFacade GetFacade()
        {
            return this._speaker.GetFacade();
        }

        public Vector3D PlayerPosition()
        {
            return this._playerEntity.Physics.Position;
        }

        public bool NodeExists(string stage)
        {
            return this._dialogue.NodeExists(stage);
        }

        /// <summary>
        /// flush defaults to false. The store decides when unflushed values reach storage.
        /// </summary>
        public void SetDialogueVariable(string variable, Yarn.Value value, bool flush = false)
        {
            this._dialogContinuity.SetValue(variable, value, flush);
        }

        public Yarn.Value GetDialogueVariable(string variable)
        {
            return this._dialogContinuity.GetValue(variable);
        }

        /// <summary>
        /// Disposes any current runner, clears the request and one-shot flags, and starts a new run
        /// at the given node. A null start throws only after the old runner is already gone.
        /// </summary>
        public void RestartDialog(string start = "Start")
        {
            if (this._dialogRunner != null)
            {
                this._dialogRunner.Dispose();
                this._dialogRunner = null;
            }

            this.WaitingOnOptionChoice = false;
            this.ShuffleNextOptions = false;
            DialogueOver = false;
            PickRandomPoolRequested = false;
            RequestPrimaryPersonalityDialogue = false;
            TransitionToNewRequested = false;
            ShowQuestRepNotification = true;
            GoToDialogueRequested = false;
            GetQuestRequested = false;

            if (start == null) throw new ArgumentNullException();
            this._dialogRunner = this._dialogue.Run(start).GetEnumerator();
            Logger.WriteLine("Changing node to " + start);
        }

        /// <summary>
        /// Same reset as RestartDialog, but it starts at _lastStage and does not log the node
        /// change.
        /// </summary>
        public void RestartLastDialog()
        {
            if (this._dialogRunner != null)
            {
                this._dialogRunner.Dispose();
                this._dialogRunner = null;
            }

            this.WaitingOnOptionChoice = false;
            this.ShuffleNextOptions = false;
            DialogueOver = false;
            PickRandomPoolRequested = false;
            RequestPrimaryPersonalityDialogue = false;
            TransitionToNewRequested = false;
            ShowQuestRepNotification = true;
            GoToDialogueRequested = false;
            GetQuestRequested = false;

            if (this._lastStage == null) throw new ArgumentNullException();

            this._dialogRunner = this._dialogue.Run(this._lastStage).GetEnumerator();
        }

        /// <summary>
        /// Turns regular journal recording on or off. The quest name is stored with each recorded
        /// line.
        /// </summary>
        public void SetStoringOfDialogue(bool store, string quest = "")
        {
            this._storeDialogue = store;
            this._questForStoring = quest;
        }

        /// <summary>
        /// Switches journal recording to the daily-quest form and records the quest, title and
        /// expiry day that AddDailyLine receives.
        /// </summary>
        public void SetStoringOfDailyQuestDialogue(bool store, string quest, string questTitle, int expiryDay)
        {
            this._storeDailyDialogue = true;
            this._storeDialogue = false;
            this._questForStoring = quest;
            this._dailyQuestTitle = questTitle;
            this._dailyQuestExpiry = expiryDay;
        }

        /// <summary>
        /// Command helper that advances the shared runner itself, collecting line results until a
        /// "flushRandomLine" command. It says one collected line chosen at random, without
        /// journaling it. Any other result in between aborts without speaking. RunDialog's next
        /// MoveNext then continues past the flush command.
        /// </summary>
        public IEnumerable<Timestep> PickRandomLine(string[] arg)
        {
            this._randomLines.Clear();
            this._randomLineHashes.Clear();

            this._dialogRunner.MoveNext();
            var r = this._dialogRunner.Current;
            var cr = r as CommandResult;
            while (cr == null || cr.command.text != "flushRandomLine")
            {
                var lr = r as LineResult;
                // Here a non-null cr means a command other than "flushRandomLine".
                if (lr == null || cr != null)
                {
                    Logger.WriteLine("Invalid line in random line pick");
                    yield break;
                }

                string line = lr.line.text;
                string hash = lr.localisationHash;
                this._randomLines.Add(line);
                this._randomLineHashes.Add(hash);

                this._dialogRunner.MoveNext();
                r = this._dialogRunner.Current;
                cr = r as CommandResult;
            }

            // Each collected line has equal chance. The chosen hash becomes _lastLine, so later
            // option menus show it as their prompt.
            int rand = GameContext.RandomSource.Next(this._randomLines.Count);
            string linePick = this._randomLines[rand];
            string hashPick = this._randomLineHashes[rand];

            NotificationParams args = this.CreateParamsFromLine(linePick);

            this._lastLine = hashPick;
            this._lastLineParams = args;
            this._speaker.Say(this._activeDialogue.Code + "." + hashPick, args, this.TypeWriterMode, this._playerEntity.Id);
            this._speaker.ClearCompleteDialogueLine();
            if (this.TypeWriterMode)
            {
                this._waitingForComplete = true;
                this._playerEntity.PlayerEntityLogic.PollTypeWriterFinished(this._speaker.Entity().Id);
            }

            yield break;
        }

        /// <summary>
        /// Command helper. Each command between here and PickRandomPathCommand.KindCodeEnd names a
        /// candidate node, and every one must exist. A random candidate becomes the new run start,
        /// abandoning the rest of the current node.
        /// </summary>
        public IEnumerable<Timestep> PickRandomPath(string[] arg)
        {
            this._randomLines.Clear();

            this._dialogRunner.MoveNext();
            var r = this._dialogRunner.Current;
            var cr = r as CommandResult;
            while (cr == null || cr.command.text != PickRandomPathCommand.KindCodeEnd)
            {
                if (cr == null)
                {
                    Logger.WriteLine("Invalid line in random line pick");
                    yield break;
                }
                var node = cr.command.text;
                if (!this._dialogue.NodeExists(node))
                {
                    Logger.WriteLine("pickRandomPath contains a nonexistent node: " + node);
                    yield break;
                }
                this._randomLines.Add(node);

                this._dialogRunner.MoveNext();
                r = this._dialogRunner.Current;
                cr = r as CommandResult;
            }

            if (this._randomLines.Count > 0)
            {
                string pick = this._randomLines[GameContext.RandomSource.Next(this._randomLines.Count)];

                Logger.WriteLine("Picking node: " + pick);

                this.RestartDialog(pick);
                yield break;
            }

            Logger.WriteLine("Had no lines to pick from.");
            yield break;
        }

        /// <summary>
        /// An empty stage means the last reported node. A stage that does not exist is logged and
        /// not saved.
        /// </summary>
        public IEnumerable<Timestep> SaveProgress(string stage)
        {
            if (string.IsNullOrEmpty(stage))
                stage = this._lastStage;

            if (!this._dialogue.NodeExists(stage))
            {
                Logger.WriteLine("Invalid node " + stage + " in SaveProgress.");
                yield break;
            }

            this._dialogContinuity.SetValue("$stage", new Value(stage));
            yield break;
        }

        /// <summary>
        /// Restarts the runner at the saved $stage. It does nothing when the stage is unset,
        /// unknown or equal to "Start".
        /// </summary>
        public IEnumerable<Timestep> ResumeProgress()
        {
            var stage = this._dialogContinuity.GetValue("$stage");
            if (stage.type == Value.Type.Null) yield break;
            var stageString = stage.AsString;
            if (!this._dialogue.NodeExists(stageString))
            {
                Logger.WriteLine("Invalid node " + stageString + " saved for player.");
                yield break;
            }

            if (stageString == StartDialog) yield break;

            this.RestartDialog(stageString);
            yield break;
        }

        /// <summary>
        /// Walks to any nearby waypoint found with the distance argument 30.0, without keeping the
        /// player in sight, speeding up or allowing interruption. It returns an empty sequence when
        /// no waypoint is found.
        /// </summary>
        public IEnumerable<Timestep> RunAway()
        {
            var waypoint = this._speaker.FindNearbyWaypoint(WaypointDatabase.Any, false, 30.0);
            if (waypoint == null) return new Timestep[0];
            return CoroutineTraceScope.Trace(TraceKeys.DialogueStateMoveTo, this.MoveToInner(waypoint, false, false, false));
        }

        /// <summary>
        /// Looks up the waypoint by code first. An unknown or distant target yields an empty
        /// sequence, and the player stays locked.
        /// </summary>
        public IEnumerable<Timestep> MoveToLocation(string waypoint, bool keepPlayerInSight, bool speedUpWhenPlayerNearby, bool allowInterruption)
        {
            var targetWaypoint = this.FindWaypoint(waypoint);
            if (targetWaypoint == null) return new Timestep[0];

            return CoroutineTraceScope.Trace(TraceKeys.DialogueStateMoveTo, this.MoveToInner(targetWaypoint, keepPlayerInSight, speedUpWhenPlayerNearby, allowInterruption));
        }

        public IEnumerable<Timestep> MoveToLocation(Waypoint waypoint, bool keepPlayerInSight, bool speedUpWhenPlayerNearby, bool allowInterruption)
        {
            return CoroutineTraceScope.Trace(TraceKeys.DialogueStateMoveTo, this.MoveToInner(waypoint, keepPlayerInSight, speedUpWhenPlayerNearby, allowInterruption));
        }

        /// <summary>
        /// Casts a ray from the speaker's mouth toward the player's mouth. The first entity hit
        /// must be the player. The player counts as seen if the terrain ray hits nothing, or hits
        /// at or beyond the player's hit point. A player hit beyond DummyEyeRayLimit counts as not
        /// seen.
        /// </summary>
        public static bool CanSeePlayer(Entity player, ISpeaker speaker, Lyst<Vector3I> pathCache, Lyst<Tile> tilesCache, Lyst<Vector3I> thickPathCache, ref EntityUniverseFacade.RayQuery eyeRayCacheQuery, ref EntityUniverseFacade.TerrainRayResult eyeRayCacheResult)
        {
            var facialMouthLocation = speaker.MouthLocation();
            var heading = (player.MouthLocation() - facialMouthLocation).Normalized();
            var uRay = new RayD(facialMouthLocation, heading);
            var distance = Constants.DummyEyeRayLimit;
            EntityUniverseFacade.EntityRayResult entityHitResult = default(EntityUniverseFacade.EntityRayResult);
            ServerContext.VillageDirector.UniverseFacade.EntityRayIntersect(uRay, speaker.Physics().RegionChunkTag, distance, speaker.Entity(), ref entityHitResult);

            if (entityHitResult.LookingAtEntity)
            {
                if (entityHitResult.EntityCursor != player.Id)
                {
                    return false;
                }

                ServerContext.VillageDirector.UniverseFacade.TerrainRayIntersect(uRay, speaker.Physics().RegionChunkTag, 0, distance, pathCache, tilesCache, thickPathCache, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, ref eyeRayCacheQuery, ref eyeRayCacheResult);
                var terrainBlockResult = eyeRayCacheResult.Result;

                if (!terrainBlockResult)
                {
                    return true;
                }
                var terrainHitPoint = eyeRayCacheResult.HitPoint;
                var terrainHitDelta = (facialMouthLocation - entityHitResult.EntityHitPoint).Length();
                if (terrainHitDelta < Constants.DummyEyeRayLimit)
                {
                    if ((terrainHitPoint - facialMouthLocation).LengthSquared() >= (entityHitResult.EntityHitPoint - facialMouthLocation).LengthSquared())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void SetItemVariable(string variable, Item item, bool flush = false)
        {
            this._dialogContinuity.SetItemValue(variable, item, flush);
        }

        public Item GetItemVariable(string variable)
        {
            return this._dialogContinuity.GetItemValue(variable);
        }

        public void SpawnRosemaryRabbit(string name, string type)
        {
            ServerContext.VillageDirector.UniverseFacade.SpawnRosemaryRabbit(name, type);
        }

        /// <summary>
        /// Persists the player entity, which includes the dialogue variables held in its blob
        /// storage.
        /// </summary>
        public void FlushStorage()
        {
            if (this._playerEntity != null)
            {
                this._playerEntity.Store();
                Logger.WriteLine("Stored Dialogue Variables.");
            }
        }

        public bool CanSeePlayer()
        {
            return CanSeePlayer(this.PlayerEntity, this._speaker, this._pathCache, this._tilesCache, this._thickPathCache, ref this._eyeRayCacheQuery, ref this._eyeRayCacheResult);
        }

        public void AddToItemMail(ItemStack stack)
        {
            // Cloned, so later changes to the caller's stack do not alter the mailed copy.
            var clone = stack.Clone(ItemStack.Null);
            this._itemsToGiveViaMail.Add(clone);
        }

        /// <summary>
        /// Sends every queued stack in one mail from the speaker, then empties the queue. Items are
        /// stored under keys "0", "1" and so on, with "count" giving the number. The id is the
        /// current local time as text. An empty queue sends nothing.
        /// </summary>
        public void CreateItemMailForUndroppedItems(string uid)
        {
            if (this._itemsToGiveViaMail.Count <= 0) return;

            var blob = BlobAllocator.Blob(true);
            blob.SetString("sender", this.Speaker.GetNameCode());
            blob.SetLong("count", this._itemsToGiveViaMail.Count);
            blob.SetString("kind", Mail.GenericItemMailBuilder.KindCode);
            blob.SetString("id", DateTime.Now.ToString());
            var itemBlob = blob.FetchBlob("items");
            for (var i = 0; i < this._itemsToGiveViaMail.Count; i++)
            {
                this._itemsToGiveViaMail[i].StorePersistenceData(itemBlob.FetchBlob(IntegerStrings.ToString(i)));
            }
            this._itemsToGiveViaMail.Clear();
            var mail = GameContext.MailDatabase.CreateMail(blob);
            GetFacade().SendMail(uid, mail, false);

        }
    }
}
