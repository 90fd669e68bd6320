/*
 * Runs a scripted conversation between two villagers. RunDialog steps a Yarn dialogue loaded from
 * the conversation specification and turns each result into a spoken line, a custom command or a
 * wait, yielding the timesteps its caller must wait for. All commands share the one _dialogRunner
 * enumerator. RegisterOptions reads the following commands from it directly, and RestartDialog
 * swaps in a runner for another node, after which RunDialog carries on with the new one. Dialogue
 * variables live in a BlobYarnVariableStore, which caches Yarn values and items over two blobs.
 * The store picks a blob by each name's three-character prefix and drops the name's first
 * character to form the blob key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Weather;
using Yarn;
using Logger = Plukit.Base.Logger;

namespace Dornenor.Behavior.Conversation
{
    /// <summary>
    /// Holds the state of one running conversation: the two speakers, whose turn it is, the Yarn
    /// runner and the flags a caller reads once the dialogue ends.
    /// </summary>
    public class NPCConversationState
    {
        /// <summary>
        /// Static and mutable, so every conversation sends its speakers to a totem with these same
        /// walk settings.
        /// </summary>
        public static WalkParameters WalkParameters = new WalkParameters
        {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        /// <summary>
        /// Includes generic, personality, weather and flushOptions, which are not registered in
        /// _commands and are read only inside a registerOptions block.
        /// </summary>
        public static readonly HashSet<string> CustomCommands = new HashSet<string> { "recordDialogueToQuest", "currentSpeakerStartsDialogue", "switchSpeaker", "registerOptions", "sendBothToTotem", "generic", "personality", "weather", "flushOptions" };
        /// <summary>
        /// Lazily matches a whole "$name;" marker, dollar sign and semicolon included, so "$mood;"
        /// yields the match "$mood;".
        /// </summary>
        readonly Regex argRegex = new Regex("\\$(.*?);");
        /// <summary>
        /// Candidate node names collected by RegisterOptions. The list is cleared at the start of
        /// each block.
        /// </summary>
        private readonly List<string> _options = new List<string>();
        protected readonly Yarn.Dialogue _dialog;
        private readonly NPCConversationSpecification _activeConvo;
        protected readonly BlobYarnVariableStore _dialogContinuity;
        /// <summary>
        /// Null until the first RunDialog pass or a RestartDialog call. Commands may replace it
        /// while RunDialog is still iterating.
        /// </summary>
        private IEnumerator<Yarn.Dialogue.RunnerResult> _dialogRunner;
        protected readonly Villager[] _speakers;
        protected readonly Villager _master;
        /// <summary>
        /// Index into _speakers (0 is the master, 1 the partner) for whoever speaks the next line.
        /// </summary>
        protected int _speaker;
        /// <summary>
        /// Keys are matched case-insensitively, so "Delay" and "delay" run the same handler.
        /// </summary>
        protected readonly Dictionary<string, Func<string[], IEnumerable<Timestep>>> _commands = new Dictionary<string, Func<string[], IEnumerable<Timestep>>>(StringComparer.OrdinalIgnoreCase);
        private bool _timeout;

        /// <summary>
        /// Set by currentSpeakerStartsDialogue, and only ever set to true during the conversation.
        /// </summary>
        public bool MasterWantsToTalkAfterwards;
        public bool PartnerWantsToTalkAfterwards;

        private Dornenor.Logic.Entity _playerEntity;
        private string _questToRecordTo;
        /// <summary>
        /// Once set by recordDialogueToQuest, it stays on for the rest of the conversation, so
        /// every later line goes to the journal.
        /// </summary>
        private bool _recordDialogue;

        /// <summary>
        /// The player may be null, but recordDialogueToQuest and currentSpeakerStartsDialogue then
        /// throw.
        /// </summary>
        public NPCConversationState(Villager master, Villager partner, NPCConversationSpecification conversation, Dornenor.Logic.Entity player)
        {
            _speakers = new Villager[2];
            _playerEntity = player;
            _questToRecordTo = null;
            _master = master;
            _speakers[0] = master;
            _speakers[1] = partner;
            MasterWantsToTalkAfterwards = false;
            PartnerWantsToTalkAfterwards = false;

            // The store gets a fresh blob, no entity and no BlobBinding, so its variables last
            // only as long as this conversation and flushes do nothing.
            var blob = BlobAllocator.Blob(true);
            _dialogContinuity = new BlobYarnVariableStore(null, blob, null);

            _speaker = 0;

            _dialog = new Yarn.Dialogue(_dialogContinuity);
            _dialog.LogDebugMessage = LogDebugMessage;
            _dialog.LogErrorMessage = LogErrorMessage;
            // The content stream is read to text, handed to Yarn, and then given back to the
            // memory stream allocator, which nulls the local through ref.
            var fileStream = GameContext.ContentLoader.ReadStream(conversation.Conversation);
            _dialog.LoadString(StreamExtensions.ReadAllText(fileStream), "<input>", false, false, null);
            Allocator.MemoryStreamAllocator.Release(ref fileStream);
            _activeConvo = conversation;

            // Each handler receives the command text split on spaces, so arg[0] is the command
            // word and arg[1] onward are its arguments.
            _commands.Add("delay", Delay);
            _commands.Add("emote", Emote);
            _commands.Add("switchSpeaker", SwitchSpeaker);
            _commands.Add("registerOptions", RegisterOptions);
            _commands.Add("sendBothToTotem", SendBothToTotem);
            _commands.Add("recordDialogueToQuest", RecordDialogueToQuest);
            _commands.Add("currentSpeakerStartsDialogue", CurrentSpeakerStartsDialogue);
        }

        /// <summary>
        /// Expects an emote code in arg[1]. The single step it yields is the master's current step
        /// plus the value the current speaker's Emote returns.
        /// </summary>
        private IEnumerable<Timestep> Emote(string[] arg)
        {
            yield return _master.GetStep() + _speakers[_speaker].Emote(arg[1]);
        }

        /// <summary>
        /// Only sets the flags, and yields no wait. RunDialog then copies each following line into
        /// the player's journal under the quest code in arg[1].
        /// </summary>
        private IEnumerable<Timestep> RecordDialogueToQuest(string[] arg)
        {
            if (_playerEntity == null) throw new Exception("Conversation did not have a player attached.");

            _recordDialogue = true;
            _questToRecordTo = arg[1];
            yield break;
        }

        /// <summary>
        /// Marks whichever villager holds the turn right now, so the flag that gets set depends on
        /// earlier switchSpeaker commands.
        /// </summary>
        private IEnumerable<Timestep> CurrentSpeakerStartsDialogue(string[] arg)
        {
            if (_playerEntity == null) throw new Exception("Conversation did not have a player attached.");

            if (_speaker == 0) MasterWantsToTalkAfterwards = true;
            else PartnerWantsToTalkAfterwards = true;
            yield break;
        }

        /// <summary>
        /// An argument is in milliseconds: "delay 500" waits 500 times TimestepsPerMilliSecond from
        /// the master's step. With no argument the wait is six seconds. A non-numeric argument
        /// makes Int32.Parse throw.
        /// </summary>
        private IEnumerable<Timestep> Delay(string[] arg)
        {
            var delay = _master.GetStep();
            if (arg.Length > 1) delay += Int32.Parse(arg[1])*Constants.TimestepsPerMilliSecond;
            else delay += 6*Constants.TimestepsPerSecond;
            yield return delay;
        }

        private IEnumerable<Timestep> SwitchSpeaker(string[] arg)
        {
            // Steps to the other of the two speakers, with Wrap keeping the index inside the two
            // speaker slots.
            _speaker = (_speaker + 1).Wrap(0, 2);
            yield break;
        }

        /// <summary>
        /// Finds a totem of the code in arg[1] in the master's village and picks one random point
        /// inside it for each speaker. If any lookup fails, it logs and ends without moving anyone.
        /// </summary>
        private IEnumerable<Timestep> SendBothToTotem(string[] arg)
        {
            Waypoint waypoint1 = null, waypoint2 = null;
            PathWalkTarget pos1 = new PathWalkTarget(), pos2 = new PathWalkTarget();
            Totem totem;

            if (!(_master.Village.TryGetValidTotemOfType(arg[1], out totem))) {
                Logger.WriteLine("Unable to find the totem with code" + arg[1]);
                yield break;
            }
            // Both points are picked independently, so the two speakers may get different points
            // within the same totem.
            if (!totem.TryPickRandomObjectPointWithinTotem(_master.Village.VillageDirector.UniverseFacade, out pos1, out waypoint1)) {
                Logger.WriteLine("Was unable to find a position inside totem with code" + arg[1]);
                yield break;
            }
            if (!totem.TryPickRandomObjectPointWithinTotem(_master.Village.VillageDirector.UniverseFacade, out pos2, out waypoint2)) {
                Logger.WriteLine("Was unable to find a position inside totem with code" + arg[1]);
                yield break;
            }
            if (waypoint1 != null && waypoint2 != null) {
                Logger.WriteLine("Valid totem found, sending both conversation partners there");
                _speakers[0].WalkPath(pos1, waypoint1, WalkParameters, Double.MaxValue);
                _speakers[1].WalkPath(pos2, waypoint2, WalkParameters, Double.MaxValue);
                // Waits at most 60000000 timesteps past the master's current step. After that both
                // villagers are stopped wherever they are.
                var timeout = _master.Step + 60000000;
                while (timeout > _master.Step) {
                    // Polls once per timestep and ends early only once neither villager is still
                    // following its path.
                    if (!_speakers[0].IsFollowingPath() && !_speakers[1].IsFollowingPath()) {
                        break;
                    }
                    yield return _master.Step + 1;
                }
                // Runs on both the arrival path and the timeout path, so neither villager is left
                // walking when the dialogue resumes.
                _speakers[0].StopFollowingPath();
                _speakers[1].StopFollowingPath();
            }
        }

        /// <summary>
        /// Reads the commands that follow registerOptions straight from the shared runner, up to
        /// flushOptions. Each command is "generic node", "personality code node" or "weather code
        /// node". Nodes whose condition holds become candidates, and a random one replaces the
        /// current dialogue.
        /// </summary>
        private IEnumerable<Timestep> RegisterOptions(string[] args)
        {

            _options.Clear();

            // Advancing the shared runner here consumes these commands, so RunDialog never sees
            // the option commands or flushOptions.
            _dialogRunner.MoveNext();
            var r = _dialogRunner.Current as Dialogue.CommandResult;

            // A result that is not a command, such as a spoken line, ends the block early without
            // picking or restarting.
            while (r == null || r.command.text != "flushOptions") {

                if (r == null) {
                    Logger.WriteLine("Invalid line in random line pick");
                    yield break;
                }

                // For "personality grumpy nodeA", optionArgs is personality, grumpy and nodeA, so
                // the personality code is compared and nodeA is the candidate.
                var optionArgs = r.command.text.Split(' ');
                var match = false;

                string node;
                switch (optionArgs[0]) {
                    case "generic":
                        node = optionArgs[1];
                        match = true;
                        break;
                    case "personality":
                        var personality = optionArgs[1];
                        node = optionArgs[2];
                        // The personality is checked against whoever holds the turn when the block
                        // runs, not against the master.
                        if (_speakers[_speaker].Definition.Personality.Code == personality) match = true;
                        break;
                    case "weather":
                        var weather = optionArgs[1];
                        node = optionArgs[2];
                        WeatherSpecification w = ServerContext.VillageDirector.UniverseFacade.GetWeather();
                        if (w.Code == weather) match = true;
                        break;
                    default:
                        throw new Exception("Invalid option type: " + optionArgs[0]);
                }

                // One missing node stops the whole block: nothing is picked, and the runner stays
                // where the scan left off.
                if (!_dialog.NodeExists(node)) {
                    Logger.WriteLine("registerOptions contains a nonexistent node: " + node);
                    yield break;
                }

                if (match) {
                    if (node == null) throw new Exception();
                    _options.Add(node);
                }
                _dialogRunner.MoveNext();
                r = _dialogRunner.Current as Dialogue.CommandResult;
            }


            // Every candidate has the same chance. With three matching nodes, Next(3) returns 0, 1
            // or 2.
            var pick = _options[GameContext.RandomSource.Next(_options.Count)];

            // The new runner starts at the picked node, and RunDialog's next MoveNext reads from
            // it.
            RestartDialog(pick);
            yield break;
        }

        private void LogErrorMessage(string message)
        {
            Logger.WriteLine("yarn.error: " + message);
        }

        /// <summary>
        /// Discards Yarn debug output; only errors are logged.
        /// </summary>
        private void LogDebugMessage(string message)
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Each pass advances the runner one result and handles it. Yielded timesteps are the
        /// absolute steps the caller should wait until. The loop ends when the runner runs out.
        /// Option sets throw, because NPC dialogue has no one to choose.
        /// </summary>
        public IEnumerable<Timestep> RunDialog()
        {
            while (true) {
                // On the first pass the dialogue starts at the "Start" node. If that yields
                // nothing, the conversation ends at once.
                if (_dialogRunner == null) {
                    RestartDialog("Start");
                    if (_dialogRunner == null || !_dialogRunner.MoveNext())
                        break;
                }
                else {
                    if (!_dialogRunner.MoveNext()) {
                        _dialogRunner.Dispose();
                        _dialogRunner = null;
                        break;
                    }
                }

                // Pauses, in 1000-timestep steps, while the night transition is active, before
                // acting on the result already fetched.
                while (ServerContext.VillageDirector.UniverseFacade.NightTransitionActive())
                    yield return _master.GetStep() + 1000;

                var r = _dialogRunner.Current;

                var lr = r as Dialogue.LineResult;
                var nc = r as Dialogue.NodeCompleteResult;
                var cr = r as Dialogue.CommandResult;
                var os = r as Dialogue.OptionSetResult;

                if (lr != null) {
                    var line = lr.localisationHash;
                    // Every line needs a localisation hash starting with "line:". A conversation
                    // with raw text lines fails here.
                    if (!line.StartsWith("line:"))
                        throw new Exception("Untranslated npcconversation file: " + _activeConvo.Code + " line:" + line);
                    // The translation key is the conversation code, a dot and the hash, such as
                    // "greet.line:a1" for code "greet".
                    var tline = _activeConvo.Code + "." + line;

                    // The "$name;" markers in the raw line text become notification parameters,
                    // numbered by where they appear.
                    var args = CreateParamsFromLine(lr.line.text);
                    _speakers[_speaker].Say(tline, args, false, EntityId.NullEntityId);

                    // Lines are journaled only while the player entity is still alive and has
                    // player logic. Otherwise recording is quietly skipped.
                    if (_recordDialogue && !_playerEntity.IsDisposed && _playerEntity.PlayerEntityLogic != null)
                        _playerEntity.PlayerEntityLogic.Journal.AddLine(_speakers[_speaker].GetNameCode(), _speakers[_speaker].GetNameCode(), _speakers[_speaker].GetCode(), tline, args, _questToRecordTo);

                    Console.WriteLine("LR:" + line);
                } else if (nc != null) {
                    Console.WriteLine("NC:" + nc.nextNode);
                } else if (cr != null) {
                    Console.WriteLine("CR:" + cr.command.text);
                    var args = cr.command.text.Split(' ');
                    Func<string[], IEnumerable<Timestep>> command;
                    // Each command's own timesteps are passed straight through, so a delay or a
                    // totem walk holds up the conversation until it finishes.
                    if (args.Length > 0 && _commands.TryGetValue(args[0], out command)) {
                        foreach (var step in command(args))
                            yield return step;
                        if (_timeout) {
                            _timeout = false;
                            break;
                        }
                    }
                    else {
                        LogErrorMessage("Custom command not recognized: " + cr.command.text);
                    }
                } else if (os != null) {
                    // Yarn choice sets are not allowed. A random branch has to use registerOptions
                    // instead.
                    throw new Exception("Options in NPC dialogue");
                } else {
                    Console.WriteLine(r);
                }
            }
        }

        /// <summary>
        /// Disposes any existing runner before the null check, so a null start leaves no runner at
        /// all.
        /// </summary>
        public void RestartDialog(string start = "Start")
        {
            if (_dialogRunner != null) {
                _dialogRunner.Dispose();
                _dialogRunner = null;
            }
            if (start == null) throw new ArgumentNullException();
            _dialogRunner = _dialog.Run(start).GetEnumerator();
        }

        /// <summary>
        /// Builds one parameter per "$name;" marker. A value starting with "dornenor." goes in as a
        /// translation code, and any other value goes in as plain text.
        /// </summary>
        private NotificationParams CreateParamsFromLine(string line)
        {
            var varMatches = argRegex.Matches(line);
            var p = new NotificationParams(varMatches.Count);
            for (var i = 0; i < varMatches.Count; i++) {
                var key = varMatches[i].ToString();
                // Cuts the trailing semicolon but keeps the dollar sign, giving the same "$name"
                // form that the store's GetValue expects.
                key = key.Substring(0, key.Length - 1);
                // A variable that was never set comes back as Yarn's null value, and its AsString
                // becomes the parameter.
                var value = _dialogContinuity.GetValue(key).AsString;
                // Values starting with "dornenor." are treated as translation codes; all other
                // values are inserted as literal text.
                if (value.StartsWith("dornenor.")) {
                    p.SetTranslation(i, value);
                }
                else {
                    p.SetString(i, value);
                }
            }
            return p;
        }
    }

    /// <summary>
    /// A Yarn variable store backed by blobs. _values caches every name read or written, and _items
    /// holds item objects for names stored as sub-blobs. Once a name is cached, later reads never
    /// go back to the blob until ResetStorage clears the caches.
    /// </summary>
    public class BlobYarnVariableStore : Yarn.BaseVariableStorage
    {
        private readonly Blob _blob;
        /// <summary>
        /// Keyed by full variable name, prefix included. Names that were missing in the blob are
        /// cached as Yarn's null value too.
        /// </summary>
        private readonly Dictionary<string, Yarn.Value> _values = new Dictionary<string, Yarn.Value>();
        /// <summary>
        /// Holds the item object for each name whose _values entry is the item tag marker.
        /// </summary>
        private readonly Dictionary<string, Dornenor.Items.Item> _items = new Dictionary<string, Dornenor.Items.Item>();
        private readonly Blob _playerDataBlob;
        private readonly BlobBinding _storage;
        private readonly Dornenor.Logic.Entity _entity;

        /// <summary>
        /// Allocates its own player data blob, so player-tagged variables stay separate from the
        /// blob passed in.
        /// </summary>
        public BlobYarnVariableStore(Dornenor.Logic.Entity entity, Blob blob, BlobBinding storage)
        {
            _entity = entity;
            _blob = blob;
            _storage = storage;
            _playerDataBlob = BlobAllocator.Blob(true);
        }

        public BlobYarnVariableStore(Dornenor.Logic.Entity entity, Blob blob, Blob playerDataBlob, BlobBinding storage)
        {
            _entity = entity;
            _blob = blob;
            _storage = storage;
            _playerDataBlob = playerDataBlob;
        }

        /// <summary>
        /// Merges the given blobs and binding contents into the ones already held, then empties
        /// both caches. Later reads then pick up the merged data instead of stale cached values.
        /// The store's own BlobBinding must be non-null here.
        /// </summary>
        public void ResetStorage(Blob blob, Blob playerDataBlob, BlobBinding storage)
        {
            _storage.Get().MergeFrom(storage.Get(), false);
            _blob.MergeFrom(blob, false);
            _playerDataBlob.MergeFrom(playerDataBlob, false);
            _values.Clear();
            _items.Clear();
        }

        /// <summary>
        /// Replaces each "$name;" in text with the variable's string value. For "a $x; b $y;" it
        /// replaces $y first and then $x.
        /// </summary>
        public string ReplaceVariables(string text)
        {
            if (_entity != null && _entity.IsDisposed)
                throw new Exception();

            // Working from right to left keeps the earlier indices valid after each replacement
            // changes the string's length. Text inserted by a value is never scanned again.
            for (var i = text.Length - 1; ; ) {
                var start = text.LastIndexOf('$', i);
                if (start == -1)
                    return text;

                var end = start;
                // If no semicolon follows, end reaches the string's length and the rest of the
                // text is treated as the key.
                while (end < text.Length && text[end] != ';')
                    end += 1;

                // The key keeps its dollar sign and drops the semicolon, the same form
                // CreateParamsFromLine produces.
                var key = text.Substring(start, end - start);
                var value = GetValue(key).AsString;
                // When the semicolon is the last character, nothing after it needs copying.
                if (end + 1 < text.Length)
                    text = text.Substring(0, start) + value + text.Substring(end + 1);
                else
                    text = text.Substring(0, start) + value;

                if (start == 0)
                    return text;
                // The next search starts just before the marker just replaced.
                i = start - 1;
            }
        }

        /// <summary>
        /// Writes a variable into the chosen blob by type and caches it. An unchanged value only
        /// flushes. Names must be at least three characters long, because Substring(0, 3) throws on
        /// shorter ones.
        /// </summary>
        public void SetValue(string variableName, Yarn.Value value, bool flush)
        {
            if (_entity != null && _entity.IsDisposed) throw new Exception();
            if (variableName.IsNullOrEmpty()) throw new ArgumentNullException("variableName", "Variable must not be empty or null.");

            Blob blob;
            // The first three characters decide the blob: names with the player variable tag go to
            // the player data blob, and all others go to the general blob.
            if (variableName.Substring(0, 3) == Constants.DialoguePlayerVariableTag)
                blob = _playerDataBlob;
            else
                blob = _blob;

            Yarn.Value oldValue;

            // Comparing against the cache skips a blob write when the value has not changed. A
            // value that was never cached is always written.
            if (_values.TryGetValue(variableName, out oldValue)) {
                if (value.Equals(oldValue)) {
                    if (flush && _storage != null)
                        _storage.Flush();
                    return;
                }
            }

            // The blob key drops the first character of the name, such as "$mood" stored as
            // "mood".
            var subName = variableName.Substring(1);

            switch (value.type) {
                case Yarn.Value.Type.Number:
                    blob.SetDouble(subName, value.AsNumber);
                    break;
                case Yarn.Value.Type.String:
                    blob.SetString(subName, value.AsString);
                    break;
                case Yarn.Value.Type.Bool:
                    blob.SetBool(subName, value.AsBool);
                    break;
                // Setting a variable to null removes its blob entry instead of storing a null.
                case Yarn.Value.Type.Null:
                    blob.Delete(subName);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            _values[variableName] = value;

            if (flush && _storage != null)
                _storage.Flush();
        }

        public override void SetValue(string variableName, Yarn.Value value)
        {
            SetValue(variableName, value, true);
        }

        /// <summary>
        /// Stores a clone of the item as a sub-blob and marks the name in _values with the item
        /// tag. Callers pass NullItem rather than null.
        /// </summary>
        public void SetItemValue(string variableName, Dornenor.Items.Item item, bool flush)
        {
            if (item == null) throw new ArgumentNullException("item", "Must be a NullItem if null.");
            if (variableName.IsNullOrEmpty()) throw new ArgumentNullException("variableName", "Variable must not be empty or null.");
            if (_entity != null && _entity.IsDisposed) throw new Exception();

            Blob blob;
            if (variableName.Substring(0, 3) == Constants.DialoguePlayerVariableTag)
                blob = _playerDataBlob;
            else
                blob = _blob;

            Dornenor.Items.Item oldItem;

            Dornenor.Items.Item newItem;
            // An item that is the same as the cached one is not written again. Otherwise Clone is
            // given the old item when one is cached.
            if (_items.TryGetValue(variableName, out oldItem)) {
                if (item.Same(oldItem)) {
                    if (flush && _storage != null)
                        _storage.Flush();
                    return;
                }
                newItem = item.Clone(oldItem);
            } else {
                newItem = item.Clone(null);
            }

            _items[variableName] = newItem;
            // Yarn then sees the variable as the item tag string. The item itself is read through
            // GetItemValue.
            _values[variableName] = new Yarn.Value(Constants.DialogueItemTag);

            var subName = variableName.Substring(1);
            // The item is written into a sub-blob named after the variable minus its first
            // character.
            newItem.Store(blob.FetchBlob(subName));

            if (flush && _storage != null) _storage.Flush();
        }

        public void SetItemValue(string variableName, Dornenor.Items.Item item)
        {
            SetItemValue(variableName, item, true);
        }

        /// <summary>
        /// Returns the cached value if there is one. Otherwise it converts the blob entry to a Yarn
        /// value and caches the result, including the null value for a missing entry.
        /// </summary>
        public override Yarn.Value GetValue(string variableName)
        {
            if (_entity != null && _entity.IsDisposed) throw new Exception();
            
            Yarn.Value yarnValue;
            Blob blob;
            if (variableName.Substring(0, 3) == Constants.DialoguePlayerVariableTag)
                blob = _playerDataBlob;
            else
                blob = _blob;

            if (_values.TryGetValue(variableName, out yarnValue)) {
                return yarnValue;
            }

            var subName = variableName.Substring(1);

            BlobEntry entry;
            if (!blob.TryGetBlobEntry(subName, out entry)) {
                yarnValue = Yarn.Value.NULL;
            } else {
                switch (entry.Kind) {
                    case BlobEntryKind.Bool:
                        yarnValue = new Yarn.Value(entry.GetBool());
                        break;
                    case BlobEntryKind.Long:
                        // Yarn numbers are doubles, so a long entry is widened. Very large longs
                        // can lose precision.
                        yarnValue = new Yarn.Value((double)entry.GetLong());
                        break;
                    case BlobEntryKind.Double:
                        yarnValue = new Yarn.Value(entry.GetDouble());
                        break;
                    case BlobEntryKind.String:
                        yarnValue = new Yarn.Value(entry.GetString());
                        break;
                    // A sub-blob is an item: Yarn gets the item tag, and the spawned item is
                    // cached for GetItemValue.
                    case BlobEntryKind.Blob:
                        yarnValue = new Yarn.Value(Constants.DialogueItemTag);
                        _items.Add(variableName, GameContext.ItemDatabase.SpawnItem(entry.Blob(), null));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // A missing entry is cached as null too, so a later write to the blob is not seen
            // until ResetStorage.
            _values.Add(variableName, yarnValue);
            return yarnValue;
        }

        /// <summary>
        /// Unlike GetValue, it does not check for a disposed entity. It returns NullItem when the
        /// name is missing or holds something other than an item.
        /// </summary>
        public Dornenor.Items.Item GetItemValue(string variableName)
        {
            Blob blob;
            if (variableName.Substring(0, 3) == Constants.DialoguePlayerVariableTag)
                blob = _playerDataBlob;
            else
                blob = _blob;

            Dornenor.Items.Item item;
            if (_items.TryGetValue(variableName, out item)) {
                return item;
            }

            var subName = variableName.Substring(1);

            BlobEntry entry;
            // Nothing is cached for a missing or non-item entry, so each such call looks in the
            // blob again.
            if (!blob.TryGetBlobEntry(subName, out entry)) {
                return Dornenor.Items.Item.NullItem;
            }

            // Only a sub-blob entry is turned into an item. Both caches get entries so later
            // GetValue and GetItemValue calls agree.
            switch (entry.Kind) {
                case BlobEntryKind.Blob:
                    _values.Add(variableName, new Yarn.Value(Constants.DialogueItemTag));
                    _items.Add(variableName, GameContext.ItemDatabase.SpawnItem(entry.Blob(), null));
                    return _items[variableName];
                default:
                    return Dornenor.Items.Item.NullItem;
            }
        }

        /// <summary>
        /// Clearing is refused, so a Yarn clear request cannot wipe the backing blobs.
        /// </summary>
        public override void Clear()
        {
            throw new NotSupportedException("Clearing dialogue variables is not supported.");
        }
    }
}
