/*
 * Holds the server-side state of one village NPC and drives it each tick: Update binds to its
 * entity logic, keeps it inside any linked offmap area, fires due timers, steps its script
 * coroutines, looks for a home totem, checks managed despawn and then advances walking. Scripts
 * run as enumerators of Timesteps in _coroutines. When no coroutines or timers are left, GoIdle
 * picks the next activity from the leaving-town, job, override and personality rules.
 * Conversation, interaction, intended-destination and intended-totem state are kept as flags and
 * one-shot slots that scripts set and poll. Store and Construct write and read the villager as a
 * versioned Blob, and ConstructV1 handles saves older than version 2.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior.Conversation;
using Dornenor.Behavior.Entities;
using Dornenor.Behavior.Regards;
using Dornenor.Behavior.Scripts;
using Dornenor.Characters;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Reputation;
using Dornenor.Sky;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior {
	/// <summary>
	/// Most entity-facing calls forward to EntityLogic, so they need Update or
	/// BindVillagerEntityLogic to have bound it first.
	/// </summary>
	public class Villager : ISpeaker {
		public VillagerId Id;
		public CharacterDesign Design;
		public CharacterOutfit Outfit;
		/// <summary>
		/// True while a new villager's entity may not exist yet. Update marks the villager expired
		/// for a missing entity only once this is false, and Construct, ConstructV1 and
		/// BindVillagerEntityLogic clear it.
		/// </summary>
		private bool _waitingOnSpawn = true;
		/// <summary>
		/// Set by Update, Expire and Dispose, and nothing in this class resets it. UpdatePathing
		/// does nothing once it is set.
		/// </summary>
		public bool Expired;
		public EntityId EntityId;
		public Village Village;
		public string NameCode;
		public VillagerDefinition Definition { get; private set; }
		public string IdStr { get; private set; }
		public Totem HomeTotem { get; private set; }
		public Timestep Step;
		public VillagerEntityLogic EntityLogic;
		/// <summary>
		/// The villager that reserved this one through ReserveForConversation. While it is set,
		/// only that same master can reserve again.
		/// </summary>
		public Villager ConversationMaster { get; private set; }
		public bool ConversationNoInteraction { get; private set; }
		public QuestDefinition ActiveQuest { get; private set; }
		public bool ActiveQuestTaken { get; private set; }
		public bool UnavailableForQuests {get; private set; }
		public bool ViaArrivalQuest { get; private set; }
		public bool PreparingToLeaveTown { get; private set; }
		public bool SuppressLook { get; private set; }
		/// <summary>
		/// Uid of the player this villager lives with, or empty. When set, ReturnHome prefers that
		/// player's home and PrepareToLeaveTown does nothing.
		/// </summary>
		public string RoomieOf { get; private set; }
		public bool StayingStill { get; private set; }
		private bool _conversationRequest;
		private bool _playerConversationInProgress;

		public int HighestReputation { get; private set; }

		/// <summary>
		/// The _intended fields form two one-shot slots: the Set methods fill them, and the Poll
		/// methods hand them out once and then clear them.
		/// </summary>
		private Waypoint _intendedDestination;
		private PathWalkTarget _intendedPoint;
		private IScript _intendedAction;
		private float _intendedStopDistance;
		private Totem _intendedTotem;
		private long _intendedWait;
		private string _intendedTile;
		/// <summary>
		/// Pairs of due step and script. Update removes each entry that is due and starts its
		/// script, in list order.
		/// </summary>
		private readonly LinkedList<KeyValuePair<Timestep, IScript>> _timers = new LinkedList<KeyValuePair<Timestep, IScript>>();
		/// <summary>
		/// Running scripts as Timestep enumerators. Each one's Current is the step it waits for
		/// before it is advanced again.
		/// </summary>
		private readonly LinkedList<IEnumerator<Timestep>> _coroutines = new LinkedList<IEnumerator<Timestep>>();
		/// <summary>
		/// Ids of players who interacted and have not yet been polled or cleared.
		/// </summary>
		private readonly EntityIdSet _interactedBy = new EntityIdSet();
		private readonly VillagerWalking _villagerWalking;
		/// <summary>
		/// Save format version written by Store and BuildEntityConstruct. Construct branches on it:
		/// below 2 goes to ConstructV1, and 4 or more reads unavailableForQuests.
		/// </summary>
		private readonly int _version;
		private Timestep _lastTotemSearch;
		/// <summary>
		/// Set by SetupRegards and cleared once Store gets past its regards check.
		/// </summary>
		private bool _regardsNeedStore;
		private bool _refuseNightTeleport;
		private bool _definitionCanBeReplacedWithTool;
		public readonly List<KeyValuePair<double, DialogueSpecification>> DialogueOptionsSpare = new List<KeyValuePair<double, DialogueSpecification>>();
		private bool _nextToMainTool;
		private readonly List<Regard> _randomRegards = new List<Regard>();
		/// <summary>
		/// Maps a player Uid to the day that player requested a stay. A request stays in force
		/// through the following day.
		/// </summary>
		private Dictionary<string, int> _temporaryStayRequests = new Dictionary<string, int>();
		private bool _canBeGiftedTo;
		/// <summary>
		/// True while Update steps coroutines, so the methods that clear _coroutines can refuse to
		/// run in the middle of that loop.
		/// </summary>
		private bool _currentlyDoingScripts;
		/// <summary>
		/// An offmap area the villager is held inside. Every assignment in this class stores only a
		/// template that has Bounds, or null.
		/// </summary>
		private OffmapTemplate _temporaryLinkToOffmap;

		/// <summary>
		/// Builds a fresh villager with no home totem, quest or roomie, and rolls its random
		/// regards at once. Construct later replaces those regards only if the save held some.
		/// </summary>
		public Villager(Village village, VillagerId id, VillagerDefinition definition, CharacterDesign design, CharacterOutfit outfit) {
			Village = village;
			Id = id;
			IdStr = id.ToString();
			Definition = definition;
			// A localization key built from the definition name. ChangeDefinition rebuilds it the
			// same way.
			NameCode = "dornenor.villager." + Definition.Name + ".name";

			Design = design;
			Outfit = outfit;
			HomeTotem = null;
			_waitingOnSpawn = true;
			_version = 4;
			ActiveQuest = null;
			RoomieOf = "";
			StayingStill = false;

			_villagerWalking = new VillagerWalking(this);
			SetupRegards();
			HighestReputation = 0;
			_canBeGiftedTo = true;
		}

		public void BindEntity(EntityId entityId) {
			EntityId = entityId;
		}

		public void ChangeDefinition(VillagerDefinition _definition) {
			Definition = _definition;
			NameCode = "dornenor.villager." + Definition.Name + ".name";
		}

		public void SetDefinitionCanBeReplacedWithTool() {
			_definitionCanBeReplacedWithTool = true;
		}
		public void SetDefinitionCanBeReplacedWithTool(bool val) {
			_definitionCanBeReplacedWithTool = val;
		}
		public bool DefinitionCanBeReplacedWithTool() {
			return _definitionCanBeReplacedWithTool;
		}

		/// <summary>
		/// Order matters. The entity must be bound before the offmap checks use Entity(). Timers
		/// run before coroutines, so a script they start can step in this same tick. Walking is
		/// updated last, with whatever the scripts requested.
		/// </summary>
		public void Update(IDirectorUniverseFacade universe, Timestep step) {
			if (EntityLogic == null) {
				// Until a logic is found, a villager still waiting on spawn just returns. One
				// restored from a save, or one whose logic was already bound, expires instead.
				if (!ServerContext.VillageDirector.GetVillagerNpcLogic(EntityId, out EntityLogic)) {
					if (!_waitingOnSpawn) {
						Expired = true;
					}
					return;
				}
			}

			_waitingOnSpawn = false;

			// A disposed entity logic ends this villager for good.
			if (EntityLogic.IsDisposed) {
				System.Console.WriteLine("Villager self destructing due to expiry of entity : " + EntityId);
				Expired = true;
				return;
			}
			
			// Permanent offmap link: if the feet position lies outside the inclusive box from
			// start to end on any of the three axes, the villager is moved back to the offmap's
			// spawn point, raised by DefaultSpawnOffset.
			if (Definition != null && Definition.LinkedToOffmap != null) {
				Vector3D pos = Entity().FeetLocation();
				Vector3I start, end;
				Definition.LinkedToOffmap.Bounds.Value.GetBounds(Definition.LinkedToOffmap, universe.GetWorldGenInfo(), out start, out end);
				if (pos.X >= start.X && pos.X <= end.X && pos.Y >= start.Y && pos.Y <= end.Y && pos.Z >= start.Z && pos.Z <= end.Z) {

				} else {
					Vector3D target = Definition.LinkedToOffmap.GetSpawnLocation(universe.GetWorldGenInfo()).ToVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
					Entity().Physics.Teleport(target);
				}
			}

			// Temporary link: the empty branch means that staying inside the bounds needs no
			// action. Leaving them picks a target by the Return flag.
			if (_temporaryLinkToOffmap != null) {
				if (!_temporaryLinkToOffmap.Bounds.HasValue) throw new Exception("Linked offmap has no bounds.");
				Vector3D pos = Entity().FeetLocation();
				Vector3I start, end;
				_temporaryLinkToOffmap.Bounds.Value.GetBounds(_temporaryLinkToOffmap, universe.GetWorldGenInfo(), out start, out end);
				if (pos.X >= start.X && pos.X <= end.X && pos.Y >= start.Y && pos.Y <= end.Y && pos.Z >= start.Z && pos.Z <= end.Z) {
				} else {
					Vector3D target;
					// Return bounds send the villager back to the village: to a random object
					// point on the airship landing, else to the landing's own tile, else to the
					// default spawn. The temporary link is then dropped.
					if (_temporaryLinkToOffmap.Bounds.Value.Return) {
						Totem main;
						if (Village.TryGetValidAirshipLanding(out main)) {
							PathWalkTarget unused1;
							Waypoint unused2;
							if (main.TryPickRandomObjectPointWithinTotem(universe, out unused1, out unused2)) target = unused1.Position.ToTileCenterVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
							else target = main.Location().ToTileCenterVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
						} else {
							target = Constants.DefaultSpawn;
						}
						_temporaryLinkToOffmap = null;
					} else {
						OffmapTemplate offmap;

						// Otherwise TeleportLocation names the next offmap. If it is found, the
						// villager goes to its spawn and is linked to it when it has bounds, or
						// unlinked when it has none. If it is not found, the villager is put back
						// at the current offmap's spawn and stays linked.
						if (ServerContext.StructureDatabase.TryGetOffmapTemplate(_temporaryLinkToOffmap.Bounds.Value.TeleportLocation, out offmap)) {
							target = offmap.GetSpawnLocation(universe.GetWorldGenInfo()).ToTileCenterVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
							if (offmap.Bounds.HasValue) {
								_temporaryLinkToOffmap = offmap;
							} else {
								_temporaryLinkToOffmap = null;
							}
						} else {
							target = _temporaryLinkToOffmap.GetSpawnLocation(universe.GetWorldGenInfo()).ToTileCenterVector3D() + new Vector3D(0.0, Constants.DefaultSpawnOffset, 0.0);
						}
					}
					Entity().Physics.Teleport(target);
				}
			}

			Step = step;

			// A due timer is removed before its script starts. The next node is read first, so the
			// removal does not break the walk through the list.
			var node = _timers.First;
			while (node != null) {
				if (node.Value.Key <= step) {
					LinkedListNode<KeyValuePair<Timestep, IScript>> originalNode = node;
					node = node.Next;
					_timers.Remove(originalNode);
					StartScript(originalNode.Value.Value);
				} else {
					node = node.Next;
				}
			}
			
			// Each coroutine is advanced repeatedly within one tick until it waits for a later
			// step or ends. For example, a script whose yield returns Step itself is moved again
			// at once, while one yielding Step plus two seconds stops here.
			try {
				_currentlyDoingScripts = true;
				LinkedListNode<IEnumerator<Timestep>> coroutineNode = _coroutines.First;
				while (coroutineNode != null) {
					LinkedListNode<IEnumerator<Timestep>> originalNode = coroutineNode;

					// The next node is read before stepping, because a finished or failing
					// coroutine is removed from the list.
					coroutineNode = coroutineNode.Next;

					while (true) {
						try {
							if (originalNode.Value.Current > Step) {
								break;
							}
							if (!originalNode.Value.MoveNext()) {
								originalNode.Value.Dispose();
								_coroutines.Remove(originalNode);
								break;
							}
						} catch (Exception e) {
							Logger.LogException("Exception processing villager coroutine.", e);
							originalNode.Value.Dispose();
							_coroutines.Remove(originalNode);
							break;
						}
					}

				}

				// With no work left, the villager picks a new activity at once. GoIdle appends to
				// _coroutines, which is fine because the loop above has finished.
				if (_coroutines.Count == 0 && _timers.Count == 0) {
					GoIdle();
				}
			} finally {
				_currentlyDoingScripts = false;
			}

			// The first Update only stamps the search clock, so the first home-totem search comes
			// more than five seconds later.
			if (_lastTotemSearch == Timestep.Null) {
				_lastTotemSearch = step;
			}

			// Searches at most once every five seconds, and only while the definition names a
			// totem type and no home totem is held.
			if (!Definition.HomeTotemCode.IsNullOrEmpty() && step > _lastTotemSearch + TimeSpan.FromSeconds(5) && HomeTotem == null) {
				_lastTotemSearch = step;
				Totem claimedTotem;

				// With IgnoreTotemClaimed, the villager takes any valid totem of the type without
				// claiming it. Otherwise it takes only an unclaimed one and claims it under its
				// Id.
				if (Definition.IgnoreTotemClaimed) {
					if (Village.TryGetValidTotemOfType(Definition.HomeTotemCode, out claimedTotem)) {
						HomeTotem = claimedTotem;
						System.Console.WriteLine(NameCode + " found home totem but did not claim it");
					}
				} else if (Village.TryGetValidUnclaimedTotem(Definition.HomeTotemCode, out claimedTotem)) {
					HomeTotem = claimedTotem;
					HomeTotem.Claim(Id);
					System.Console.WriteLine(NameCode + " found home totem");
				}
			}
			
			{
				// Managed despawn measures age in days as Day plus Phase, minus the spawn
				// day-phase. For example, spawned at 3.5 and now at 5.25 gives an age of 1.75,
				// which passes a DespawnAfterDays of 1.5.
				ManagedDespawnComponent despawn = Definition.Components.GetOrDefault<ManagedDespawnComponent>();
				if (despawn != null && EntityLogic.SpawnDayPhase.HasValue) {
					DayNightCycle dayNight = universe.DayNightCycle();
					bool desp = false;

					double? age = ((double)dayNight.Day + (double)dayNight.Phase) - EntityLogic.SpawnDayPhase;

					// Even when old enough, the villager despawns only if DespawnGlobalRequired
					// names a global that is absent or equals DespawnGlobalRequiredValue. With no
					// global named, it stays.
					if (age >= despawn.DespawnAfterDays) {
						if (!string.IsNullOrEmpty(despawn.DespawnGlobalRequired)) {
							bool val;
							if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(despawn.DespawnGlobalRequired, out val) || val == despawn.DespawnGlobalRequiredValue) {
								desp = true;
							}
						}
					}

					if (desp) {
						Expired = true;
						return;
					}
				}
			}

			_villagerWalking.Update(universe, step);
		}

		/// <summary>
		/// Runs separately from Update. It refreshes Step so walking sees the current time, and it
		/// skips expired villagers.
		/// </summary>
		public void UpdatePathing(Timestep step) {
			if (Expired) {
				return;
			}
			Step = step;
			_villagerWalking.UpdatePathing(step);
		}

		/// <summary>
		/// Catches only errors thrown while starting the script or getting its enumerator; Update
		/// catches errors raised later while stepping. A null script is logged under the name null.
		/// </summary>
		public void StartScript(IScript script) {
			try {
				IEnumerator<Timestep> enumerator = script.Start(this).GetEnumerator();
				_coroutines.AddLast(enumerator);
			} catch (Exception e) {
				string scriptCode = script != null ? script.Code() : "null";
				Logger.LogException("Failed to start script " + scriptCode, e);
			}
		}

		/// <summary>
		/// Drops everything the villager was doing and unequips its item. It then queues the
		/// conversation enumerator directly rather than through StartScript, with the same error
		/// logging.
		/// </summary>
		public void StartConversation(Villager villager, string conversationCode, Entity player) {
			Stop();
			_coroutines.Clear();
			StopEmotes();
			EquipItem(Item.NullItem);
			ConverseWithOtherSpecificVillagerScript script = ConverseWithOtherSpecificVillagerScript.Instance;
			try {
				IEnumerator<Timestep> enumerator = script.Start(this, villager, conversationCode, player).GetEnumerator();
				_coroutines.AddLast(enumerator);
			} catch (Exception e) {
				Logger.LogException("Failed to start conversation " + conversationCode, e);
			}
		}

		/// <summary>
		/// Same steps as StartConversation, but it uses
		/// ConverseWithOtherSpecificVillagerWithoutMovingScript.
		/// </summary>
		public void StartConversationWithoutMoving(Villager villager, string conversationCode, Entity player) {
			Stop();
			_coroutines.Clear();
			StopEmotes();
			EquipItem(Item.NullItem);
			ConverseWithOtherSpecificVillagerWithoutMovingScript script = ConverseWithOtherSpecificVillagerWithoutMovingScript.Instance;
			try {
				IEnumerator<Timestep> enumerator = script.Start(this, villager, conversationCode, player).GetEnumerator();
				_coroutines.AddLast(enumerator);
			} catch (Exception e) {
				Logger.LogException("Failed to start conversation " + conversationCode, e);
			}
		}

		/// <summary>
		/// Asks the other villager to take this one as master for a no-interaction conversation.
		/// Returns false if that villager is busy with a player or held by another master.
		/// </summary>
		public bool ReserveOtherVillagerForConversation(Villager villager) {
			return villager.ReserveForConversation(this, true);
		}

		/// <summary>
		/// Throws when called from inside Update's coroutine loop, because clearing _coroutines
		/// there would break its iteration. It then restarts the villager as a conversation
		/// partner, choosing the script by ConversationNoInteraction.
		/// </summary>
		public void StopEverythingForConversation() {
			if (_currentlyDoingScripts) throw new Exception("Cannot clear Coroutines while performing scripts.");
			Stop();
			_coroutines.Clear();
			StopEmotes();
			EquipItem(Item.NullItem);

			if (ConversationNoInteraction) {
				StartScript(ConversationPartnerWithNoDialogueScript.Instance);
			} else {
				StartScript(ConversationPartnerScript.Instance);
			}
		}

		/// <summary>
		/// Writes what the entity needs to present the villager: version, name key, name, map
		/// visibility, design and full outfit.
		/// </summary>
		public void BuildEntityConstruct(Blob blob) {
			blob.SetLong("version", _version);
			blob.SetString("displayName", NameCode);
			blob.SetString("name", Definition.Name);
			blob.SetBool("hideFromMap", Definition.HideFromMap);
			Design.Store(blob.FetchBlob("characterDesign"));
			Outfit.StoreFull(blob.FetchBlob("characterOutfit"));
		}

		public void Stop() {
			EntityLogic.Stop();
		}

		public void LookAt(EntityId entityId) {
			EntityLogic.SetLookAt(entityId);
		}

		public long Emote(string emote) {
			return EntityLogic.Emote(emote);
		}

		public void StopEmotes() {
			EntityLogic.StopEmotes();
		}

		public void Interact(Entity player, VillagerEntityLogic villagerLogic) {
			_interactedBy.Add(player.Id);
		}

		/// <summary>
		/// Reports one pending interactor without removing it. When there are several, the one
		/// returned depends on the set's iteration order.
		/// </summary>
		internal bool PeekWasInteracted(out EntityId entityId) {
			entityId = EntityId.NullEntityId;
			if (_interactedBy.Count > 0) {
				foreach (EntityId id in _interactedBy) {
					entityId = id;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Consumes the interaction, so it is true only once per player until that player interacts
		/// again.
		/// </summary>
		public bool PollWasInteracted(EntityId entityId) {
			return _interactedBy.Remove(entityId);
		}

		public bool PeekWasInteracted(EntityId entityId) {
			return _interactedBy.Contains(entityId);
		}

		public void ClearInteractions() {
			_interactedBy.Clear();
		}

		public bool GetStayingStill() {
			return StayingStill;
		}

		public void EquipItem(Item item) {
			EntityLogic.EquipItem(new ItemStack(item, 1));
		}

		public void WalkTo(Vector3D target, Vector3D lookTarget, double smoothing, WalkParameters parameters) {
			EntityLogic.WalkTo(target, lookTarget, smoothing, parameters);
		}

		public void Teleport(Vector3D target) {
			EntityLogic.Teleport(target);
		}

		/// <summary>
		/// Shifts from the target tile by one on X and Z. It lifts Y by 3 minus (BodyHeight minus
		/// ShoulderHeight) minus 0.05; for example, heights 2.0 and 1.6 give Y plus 2.55.
		/// </summary>
		public void Teleport(PathWalkTarget target) {
			if (EntityLogic == null) throw new Exception("Entity Logic was null");
			Vector3D pos = target.Position.ToVector3D();
			pos.X += 1;
			pos.Z += 1;
			CharacterBodyType bodyType = Design.ResolveBodyType();
			pos.Y += 3 - (bodyType.BodyHeight - bodyType.ShoulderHeight) - 0.05f;
			EntityLogic.Teleport(pos);
		}

		public void SmoothSetHeading(Heading heading) {
			EntityLogic.LookHeading = heading;
		}

		/// <summary>
		/// Regards are written on every Store while any are held. A save made with no regards
		/// holds no "regards" blob, and Construct then keeps the freshly randomized regards.
		/// </summary>
		public void Store(Blob blob) {
			// Key names here must match Construct. Booleans are always written, while the quest,
			// totem, temporary stay, temporary offmap and regards entries appear only when
			// present.
			blob.SetString("id", Id.ToString());
			blob.SetLong("entityId", EntityId.Id);
			blob.SetBool("refuseNightTeleport", _refuseNightTeleport);

			Design.Store(blob.FetchBlob("design"));
			Outfit.StoreFull(blob.FetchBlob("outfit"));

			blob.SetLong("version", _version);

			// Construct restores a quest only if the activeQuest blob exists and this flag is
			// true. It treats a missing flag as true.
			blob.SetBool("activeQuestFlag", ActiveQuest != null);
			if (ActiveQuest != null)
				ActiveQuest.Store(blob.FetchBlob("activeQuest"));

			blob.SetBool("unavailableForQuests", UnavailableForQuests);
			blob.SetBool("activeQuestTaken", ActiveQuestTaken);

			if (HomeTotem != null) {
				blob.SetLong("totemId", HomeTotem.ID.Id);
			}

			blob.SetBool("preparingToLeave", PreparingToLeaveTown);

			// The definition writes itself. Construct reads its random flag and code back from
			// this blob.
			Definition.Store(blob.FetchBlob("definition"));
			blob.SetBool("viaArrivalQuest", ViaArrivalQuest);

			blob.SetString("roomie", RoomieOf);
			blob.SetBool("stayingStill", StayingStill);

			if (_temporaryStayRequests.Count > 0) {
				Blob t = blob.FetchBlob("temporaryStay");
				foreach (KeyValuePair<string, int> kvp in _temporaryStayRequests) t.SetLong(kvp.Key, kvp.Value);
			}

			blob.SetBool("canBeReplacedWithTool", _definitionCanBeReplacedWithTool);
			blob.SetLong("highestReputation", HighestReputation);
			blob.SetBool("canBeGiftedTo", _canBeGiftedTo);

			if (_temporaryLinkToOffmap != null) blob.SetString("temporaryOffmap", _temporaryLinkToOffmap.Code);

			// When regards are pending but the list is empty, no blob is written and the flag
			// below is still cleared.
			if(!_regardsNeedStore && _randomRegards.Count == 0) {
				return;
			}
			if (_randomRegards.Count > 0) {
				Blob b = blob.FetchBlob("regards");
				b.SetLong("count", _randomRegards.Count);
				for (int i = 0; i < _randomRegards.Count; i++) {
					Blob regardsBlob = b.FetchBlob(IntegerStrings.ToString(i));
					_randomRegards[i].Store(regardsBlob);
				}
			}
			_regardsNeedStore = false;
		}

		/// <summary>
		/// Rebuilds a villager from the blob Store wrote, sending blobs below version 2 to
		/// ConstructV1. The normal constructor runs first, so regards are rolled fresh and then
		/// overwritten only by a non-empty saved list.
		/// </summary>
		public static Villager Construct(Village village, Blob blob) {
			int version = (int)blob.GetLong("version", 0);
			if (version < 2) {
				return ConstructV1(village, blob);
			}

			VillagerId id = VillagerId.Parse(blob.GetString("id"));
			EntityId entityId = new EntityId(blob.GetLong("entityId"));
			CharacterDesign design = new CharacterDesign();
			design.Restore(blob.GetBlob("design"));

			CharacterOutfit outfit = new CharacterOutfit();
			if (blob.Contains("outfit"))
				outfit.Restore(blob.GetBlob("outfit"));

			VillagerDefinition villagerDefintion;

			// A random definition is rebuilt from the blob itself; any other is looked up by code
			// in the definition database.
			Blob definition = blob.FetchBlob("definition");
			if (definition.GetBool("random", false)) {
				villagerDefintion = new RandomVillagerDefintion(definition);
			} else {
				villagerDefintion = ServerContext.VillagerDefinitionDatabase.Get(definition.GetString("code"));
			}

			// An empty saved outfit is replaced by the definition's InitialOutfit when one is
			// named.
			if (outfit.IsEmpty() && !villagerDefintion.InitialOutfit.IsNullOrEmpty()) {
				Logger.WriteLine("Villager " + villagerDefintion.Name + " did not have an outfit. Reloading.");
				outfit.AssignFrom(GameContext.CharacterDesignDatabase.GetCharacterOutfit(villagerDefintion.InitialOutfit));
			}

			bool canBeReplacedWithTool = blob.GetBool("canBeReplacedWithTool", false);
			Villager villager = new Villager(village, id, villagerDefintion, design, outfit);
			villager.BindEntity(entityId);
			// Loaded villagers are not waiting on spawn, so Update expires them if no logic exists
			// for their saved entity id.
			villager._waitingOnSpawn = false;

			if (blob.Contains("activeQuest")) {
				if (blob.GetBool("activeQuestFlag", true)) {
					Blob questBlob = blob.GetBlob("activeQuest");
					string kind = questBlob.GetString("kind");
					// The quest is restored by the builder registered for its kind.
					villager.SetActiveQuest(ServerContext.QuestDefBuilders[kind].Restore(questBlob));
				}
			}

			// Must come after SetActiveQuest, which resets ActiveQuestTaken to false.
			if (blob.GetBool("activeQuestTaken", false)) {
				villager.FlagActiveQuestTaken();
			}

			// unavailableForQuests is read only from version 4 saves. Older saves leave the
			// villager available.
			if (version >= 4) {
				villager.SetUnavailableForQuests(blob.GetBool("unavailableForQuests", false));
			} else {
				villager.SetUnavailableForQuests(false);
			}

			if (blob.Contains("totemId")) {
				Totem homeTotem;
				// A saved totem id that no longer resolves leaves HomeTotem null, so Update
				// searches again.
				if (village.TryGetTotem((EntityId)blob.GetLong("totemId"), out homeTotem)) {
					villager.SetHomeTotem(homeTotem);
				}
			}

			villager.ViaArrivalQuest = blob.GetBool("viaArrivalQuest", false);
			if (blob.GetBool("preparingToLeave", false)) villager.PreparingToLeaveTown = true;
			if (blob.GetBool("refuseNightTeleport", false)) villager._refuseNightTeleport = true;
			if (canBeReplacedWithTool) 
				villager.SetDefinitionCanBeReplacedWithTool();

			villager.RoomieOf = blob.GetString("roomie", "");
			villager.StayingStill = blob.GetBool("stayingStill", false);

			villager.HighestReputation = (int)blob.GetLong("highestReputation", 0);
			villager._canBeGiftedTo = blob.GetBool("canBeGiftedTo", true);

			// Saved requests replace any existing ones. Each value is read as a long and narrowed
			// to int.
			villager._temporaryStayRequests.Clear();
			if (blob.Contains("temporaryStay")) {
				foreach (KeyValuePair<string, BlobEntry> kvp in blob.GetBlob("temporaryStay").KeyValueIteratable) villager._temporaryStayRequests.Add(kvp.Key, (int)kvp.Value.GetLong());
			}

			// The temporary offmap is kept only if its code still resolves to a template with
			// bounds.
			if (blob.Contains("temporaryOffmap")) {
				string offmap = blob.GetString("temporaryOffmap");
				OffmapTemplate template;
				if (ServerContext.StructureDatabase.TryGetOffmapTemplate(offmap, out template)) {
					if (template.Bounds.HasValue) {
						villager._temporaryLinkToOffmap = template;
					}
				}
			}

			// A missing regards blob or a count of zero keeps the regards rolled in the
			// constructor.
			if(blob.Contains("regards")) {
				Blob regardsBlob = blob.GetBlob("regards");
				long regardsCount = regardsBlob.GetLong("count", 0);
				if (regardsCount > 0) {
					villager._randomRegards.Clear();
					for (int i = 0; i < regardsCount; i++) {
						Regard regard = new Regard();
						regard.Restore(regardsBlob.GetBlob(IntegerStrings.ToString(i)));
						villager._randomRegards.Add(regard);
					}
				}
			}

			return villager;
		}

		/// <summary>
		/// Older saves held personality, job, name and home totem code directly, and these are
		/// turned into a RandomVillagerDefintion. Only the quest, totem, arrival and leaving flags
		/// are restored; the other fields keep their constructor defaults.
		/// </summary>
		public static Villager ConstructV1(Village village, Blob blob) {
			VillagerId id = VillagerId.Parse(blob.GetString("id"));
			VillagerPersonality personality = ServerContext.VillagerPersonalityDatabase.Get(blob.GetString("personality"));
			VillagerJob job = ServerContext.VillagerJobDatabase.Get(blob.GetString("job", ""));
			EntityId entityId = new EntityId(blob.GetLong("entityId"));
			string name = blob.GetString("name");
			CharacterDesign design = new CharacterDesign();
			design.Restore(blob.GetBlob("design"));

			CharacterOutfit outfit = new CharacterOutfit();
			if (blob.Contains("outfit"))
				outfit.Restore(blob.GetBlob("outfit"));

			string totemCode = blob.GetString("homeTotem", "");
			int version = (int)blob.GetLong("version", 0);

			// For version 0 saves, every run of whitespace is removed from the name, so a spaced
			// name becomes one word.
			if (version == 0) {
				name = Regex.Replace(name, @"\s+", "");
			}

			RandomVillagerDefintion random = new RandomVillagerDefintion(name, personality, job, totemCode);
			Villager villager = new Villager(village, id, random, design, outfit);
			villager.BindEntity(entityId);
			villager._waitingOnSpawn = false;

			if (blob.Contains("activeQuest")) {
				if (blob.GetBool("activeQuestFlag", true)) {
					Blob questBlob = blob.GetBlob("activeQuest");
					string kind = questBlob.GetString("kind");
					villager.SetActiveQuest(ServerContext.QuestDefBuilders[kind].Restore(questBlob));
				}
			}

			if (blob.GetBool("activeQuestTaken", false)) {
				villager.FlagActiveQuestTaken();
			}

			// V1 saves have no availability flag, so the villager starts available for quests.
			villager.SetUnavailableForQuests(false);

			if (blob.Contains("totemId")) {
				Totem homeTotem;
				if (village.TryGetTotem((EntityId)blob.GetLong("totemId"), out homeTotem)) {
					villager.SetHomeTotem(homeTotem);
				}
			}

			if (blob.GetBool("preparingToLeave", false)) villager.PreparingToLeaveTown = true;
			villager.ViaArrivalQuest = blob.GetBool("viaArrivalQuest", false);
			return villager;
		}

		/// <summary>
		/// Shuffles the personality's PossibleRegards list in place, then takes regards in that
		/// order until RandomRegardsCount are held, skipping any the definition already has. A
		/// count of 0 adds nothing, and fewer are taken when too few remain. The flag is set
		/// whenever possible regards exist.
		/// </summary>
		public void SetupRegards() {
			if(Definition.Personality.PossibleRegards.Count == 0) {
				return;
			}

			int toMake = Definition.RandomRegardsCount;

			Definition.Personality.PossibleRegards.Shuffle();
			foreach (Regard r in Definition.Personality.PossibleRegards) {
				if (_randomRegards.Count == toMake) {
					break;
				}
				if (!Definition.ContainsSameRegard(r)) _randomRegards.Add(r);
			}
			_regardsNeedStore = true;
		}

		/// <summary>
		/// Picks the next activity in priority order: leaving town through the airship landing,
		/// then the job during its hours, then the override's weighted script, and finally the
		/// personality idle script. StayingStill skips the job and the override.
		/// </summary>
		public void GoIdle() {
			_nextToMainTool = false;
			_playerConversationInProgress = false;

			Totem main;

			// A villager preparing to leave walks to a random point on the landing, then does one
			// idle picked by weights 5, 10 and 25 out of 40, so it stands around 62.5% of the
			// time. Without a landing or a point, the usual rules apply.
			if (PreparingToLeaveTown && Village.TryGetValidAirshipLanding(out main)) {
				PathWalkTarget point;
				Waypoint target;
				if (main.TryPickRandomObjectPointWithinTotem(Village.VillageDirector.UniverseFacade, out point, out target)) {
					SetIntendedDestination(
						point,
						target,
						GameContext.RandomSource.WeighedChoice(
							new KeyValuePair<double, Func<IScript>>(5, () => ScratchHeadScript.Instance),
							new KeyValuePair<double, Func<IScript>>(10, () => LookAroundIdleScript.Instance),
							new KeyValuePair<double, Func<IScript>>(25, () => StandAroundIdleScript.Instance)
						),
						0.2f
					);
					StartScript(MoveToIntendedDestinationScript.Instance);
					return;
				}
			}

			VillagerOverride ov;
			// ov stays null when no override exists. An override's SuppressJob turns off job
			// selection.
			Village.VillageDirector.UniverseFacade.TryGetVillagerOverrideFor(this, out ov);

			if (!StayingStill) {
				if (HasJob() && (ov == null || !ov.SuppressJob)) {
					VillagerJob job = Definition.Job;
					DayNightCycle dayNightCycle = Village.VillageDirector.UniverseFacade.DayNightCycle();
					// The job's starting and ending phases go through MinutesToPhase and are then
					// tested with IsBetween for the working window.
					double time1 = dayNightCycle.MinutesToPhase(job.StartingTime);
					double time2 = dayNightCycle.MinutesToPhase(job.EndingTime);

					//Check if working hours (Phasevalues)
					if (dayNightCycle.IsBetween(time1, time2)) {
						//Equip regular Jobitem
						EquipItem(job.GetRandomJobitem(Village));
						IScript script = job.PickWeightedScript();
						if (script != null) {
							//Find Spot with Jobitems or Maintool
							Totem workTotem;
							if (!job.WorkPlace.IsNullOrEmpty() && Village.TryGetValidTotemOfType(job.WorkPlace, out workTotem)) {
								// Makes up to five spot attempts: three random workplace tools,
								// then the main tool, then an empty tool name. The first spot
								// found wins, and _nextToMainTool records whether it was the main
								// tool. If none works, the job script runs without a walk.
								for (int i = 0; i < 5; i++) {
									string newtool;
									if (i == 3) newtool = job.MainTool;
									else if (i == 4) newtool = "";
									else newtool = job.PickRandomWorkPlaceTool(Village);

									//Find Spot with Tool
									if (FindSpotWithTool(newtool, workTotem, job, script)) {
										_nextToMainTool = newtool == job.MainTool;
										return;
									}
								}
							}
							//No Tool Found
							StartScript(script);
							return;
						}
					} else {
						// Outside working hours the job item is removed, and the override or idle
						// script runs instead.
						EquipItem(Item.NullItem);
					}
				}

				if (ov != null) {
					IScript script = ov.PickWeightedScript();
					if (script != null) {
						StartScript(script);
						return;
					}
				}
			}
			// Reached when the villager is StayingStill, or when no job or override script was
			// chosen.
			StartScript(Definition.Personality.IdleScript);
		}

		/// <summary>
		/// Finds a Tool in the Totem and sets up a walk towards it.
		/// </summary>
		/// <returns>Found: true;</returns>
		public bool FindSpotWithTool(string tool, Totem workTotem, VillagerJob job, IScript script) {
			PathWalkTarget point;
			Waypoint target;
			// A main-tool spot is accepted even with players near. Any other spot is rejected when
			// a player is within 5 of its tile center, which sends GoIdle on to its next attempt.
			if (workTotem.TryPickObjectPointWithinTotem(Village.VillageDirector.UniverseFacade, tool, out point, out target)) {
				//Check if tool has to exist and is at usable distance
				if (tool == job.MainTool || !GetFacade().IsPlayerNearbySpot(point.Position.ToTileCenterVector3D(), 5)) {
					SetIntendedDestination(point, target, script, 0.2f);
					StartScript(MoveToIntendedDestinationScript.Instance);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Binding also applies the current outfit to the entity and ends the spawn wait.
		/// </summary>
		public void BindVillagerEntityLogic(VillagerEntityLogic villagerEntityLogic) {
			EntityLogic = villagerEntityLogic;
			_waitingOnSpawn = false;
			villagerEntityLogic.SetOutfit(Outfit);
		}

		public void Say(string line, NotificationParams args, bool typeWriter, EntityId dialogueTarget) {
			if (EntityLogic == null) throw new Exception("Entity Logic was null");

			EntityLogic.Say(line, args, typeWriter, dialogueTarget);
		}

		/// <summary>
		/// Fills the one-shot destination slot. The slot counts as set only when target is not
		/// null.
		/// </summary>
		public void SetIntendedDestination(PathWalkTarget point, Waypoint target, IScript intention, float stopDistance = 0.2f) {
			_intendedDestination = target;
			_intendedPoint = point;
			_intendedAction = intention;
			_intendedStopDistance = stopDistance;
		}

		/// <summary>
		/// Hands the slot out once and clears it, so a second poll returns false and default values
		/// until the slot is set again.
		/// </summary>
		public bool PollIntendedDestination(out PathWalkTarget point, out Waypoint target, out IScript intention, out float stopDistance) {
			if (_intendedDestination == null) {
				target = null;
				intention = null;
				point = new PathWalkTarget();
				stopDistance = 0;
				return false;
			}
			target = _intendedDestination;
			intention = _intendedAction;
			point = _intendedPoint;
			stopDistance = _intendedStopDistance;
			_intendedDestination = null;
			_intendedAction = null;
			_intendedPoint = new PathWalkTarget();
			_intendedStopDistance = 0;
			return true;
		}

		public void SetIntendedTotem(Totem t, long waitTime, string tile) {
			_intendedTotem = t;
			_intendedWait = waitTime;
			_intendedTile = tile;
		}

		/// <summary>
		/// Same one-shot pattern for an intended totem, with presence decided by the totem being
		/// non-null.
		/// </summary>
		public bool PollIntendedTotem(out Totem t, out long waitTime, out string tile) {
			if (_intendedTotem == null) {
				t = null;
				waitTime = 0;
				tile = "";
				return false;
			}
			t = _intendedTotem;
			waitTime = _intendedWait;
			tile = _intendedTile;
			_intendedTotem = null;
			_intendedWait = 0;
			_intendedTile = "";
			return true;
		}

		public void Expire() {
			Expired = true;
		}

		public Vector3D MouthLocation() {
			return EntityLogic.MouthLocation();
		}

		public Heading Heading() {
			return EntityLogic.Heading();
		}

		/// <summary>
		/// Physics and Entity read the entity field of EntityLogic directly, so EntityLogic must be
		/// bound.
		/// </summary>
		public EntityPhysics Physics() {
			return EntityLogic._entity.Physics;
		}

		public Entity Entity() {
			return EntityLogic._entity;
		}

		public Waypoint FindNearbyWaypoint(WaypointKind kind, bool requireNotInUse, bool exclusionRadius) {
			return Village.WaypointManager.PathFinder.FindNearbyWaypoint(this, kind, requireNotInUse, exclusionRadius);
		}

		public Waypoint FindNearbyWaypoint(WaypointKind kind, bool requireNotInUse, double exclusionRadius) {
			return Village.WaypointManager.PathFinder.FindNearbyWaypoint(this, kind, requireNotInUse, exclusionRadius);
		}

		public Timestep GetStep() {
			return Step;
		}

		public string GetNameCode() {
			return NameCode;
		}

		public string GetName() {
			return Definition.Name;
		}

		/// <summary>
		/// Returns the request raised by ReserveForConversation once, then clears it.
		/// </summary>
		public bool PollConversationRequest() {
			bool request = _conversationRequest;
			_conversationRequest = false;
			return request;
		}

		/// <summary>
		/// Refuses while a player conversation runs, or while another master holds this villager;
		/// the same master may reserve again. On success it stops movement, adds the partner script
		/// chosen by noInteraction and raises the request flag, leaving other scripts in place.
		/// </summary>
		public bool ReserveForConversation(Villager master, bool noInteraction) {
			if (_playerConversationInProgress || (ConversationMaster != null && ConversationMaster != master)) {
				return false;
			}

			ConversationMaster = master;
			ConversationNoInteraction = noInteraction;
			Stop();
			if (ConversationNoInteraction) {
				StartScript(ConversationPartnerWithNoDialogueScript.Instance);
			} else {
				StartScript(ConversationPartnerScript.Instance);
			}
			_conversationRequest = true;
			return true;
		}

		/// <summary>
		/// Only drops the master; movement and scripts are left as they are.
		/// </summary>
		public void CancelNPCConversation() {
			ConversationMaster = null;
		}

		/// <summary>
		/// Frees the villager, stops it and picks a new activity straight away.
		/// </summary>
		public void ReleaseFromNPCConversation() {
			ConversationMaster = null;
			Stop();
			GoIdle();
		}

		public void ReleaseFromNPCConversationWithoutGoingIdle() {
			ConversationMaster = null;
			Stop();
		}

		public void CompleteDialogueLine() {
			EntityLogic.CompleteDialogueLine();
		}

		public void ClearCompleteDialogueLine() {
			EntityLogic.ClearCompleteDialogueLine();
		}

		public void EngageInPlayerConversation() {
			_playerConversationInProgress = true;
		}

		public bool GetCurrentEngagementInConversation() {
			return _playerConversationInProgress;
		}

		public void ConcludePlayerConversation() {
			_playerConversationInProgress = false;
		}

		public void WalkPath(PathWalkTarget target, Waypoint targetWaypoint, WalkParameters walkParameters, double distanceLimit) {
			_villagerWalking.WalkPath(target, targetWaypoint, walkParameters, distanceLimit);
		}

		public bool IsFollowingPath() {
			return _villagerWalking.IsFollowingPath();
		}

		public void PauseFollowingPath() {
			_villagerWalking.PauseFollowingPath();
		}

		public void ResumeFollowingPath() {
			_villagerWalking.ResumeFollowingPath();
		}

		public void StopFollowingPath() {
			_villagerWalking.StopFollowingPath();
		}

		public void StopWalking() {
			EntityLogic.StopWalking();
		}

		/// <summary>
		/// Clearing an existing quest runs its cleanup first. Any call also resets the taken flag.
		/// </summary>
		public void SetActiveQuest(QuestDefinition quest) {
			if (quest == null && ActiveQuest != null) {
				ActiveQuest.CleanupQuest();
			}
			ActiveQuest = quest;
			ActiveQuestTaken = false;
		}

		public QuestDefinition GetActiveQuest() {
			return ActiveQuest;
		}

		public void FlagActiveQuestTaken() {
			ActiveQuestTaken = true;
		}

		public IDirectorUniverseFacade GetFacade() {
			return Village.VillageDirector.UniverseFacade;
		}

		public Vector3D NextPathTarget() {
			return _villagerWalking.NextPathTarget();
		}

		public Vector3D PathEndTarget() {
			return _villagerWalking.PathEndTarget();
		}

		/// <summary>
		/// Joins the random and definition regards, shuffles them, and keeps the last liked match
		/// of the given kind, which after the shuffle is a random one. Returns an empty Maybe when
		/// nothing matches.
		/// </summary>
		public Maybe<Regard> PickRandomLike(string kind) {
			Maybe<Regard> regard = new Maybe<Regard>();
			List<Regard> regards = new List<Regard>();
			regards.AddAll(_randomRegards);
			regards.AddAll(Definition.Regards);
			regards.Shuffle(GameContext.RandomSource);
			foreach (Regard r in regards) {
				if (r.Concept.Kind() == kind && r.Attitude.IsLiked())
					regard = r;
			}
			return regard;
		}

		/// <summary>
		/// Returns 0 for items that no regard relates to. Otherwise liked starts at -10, and a
		/// regard replaces it when its raw Attitude value beats the current liked, storing value
		/// times Multiplier. For example, value 2 with multiplier 1.5 gives 3; a later value of 2.5
		/// does not beat 3, so the result stays 3.
		/// </summary>
		public float EvaluateRegardForItem(Item item) {
			float liked = -10;
			bool related = false;

			List<Regard> regards = new List<Regard>();
			regards.AddAll(_randomRegards);
			regards.AddAll(Definition.Regards);
			foreach (Regard r in regards) {
				if (r.RelatesTo(item)) {
					related = true;
					if (r.Attitude.Value > liked) {
						liked = r.Attitude.Value * r.Multiplier;
					}
				}
			}
			if (!related) liked = 0;
			return liked;
		}

		public bool CanGainRepThroughDialogue() {
			return Definition.GainsRepThroughDialogue;
		}

		public void SetUnavailableForQuests(bool unavailable) {
			UnavailableForQuests = unavailable;
		}

		private void SetHomeTotem(Totem totem) {
			HomeTotem = totem;
		}

		/// <summary>
		/// Ignored for villagers with a roomie. Once this is set, GoIdle routes the villager to the
		/// airship landing.
		/// </summary>
		public void PrepareToLeaveTown() {
			if (!String.IsNullOrEmpty(RoomieOf)) return;
			System.Console.WriteLine(NameCode + " preparing to leave town.");
			PreparingToLeaveTown = true;
		}

		public void CancelLeavingTown() {
			PreparingToLeaveTown = false;
		}

		public void ClearHomeTotem() {
			HomeTotem = null;
		}

		/// <summary>
		/// A job counts only if it does not require a work place, or if Village.HasBuildingExisted
		/// reports its WorkPlace type.
		/// </summary>
		public bool HasJob() {
			if (Definition.Job != null)
				//laut json muss es existiert werden.
				if (Definition.Job.RequiresWorkPlaceExisted){
					//Überprüfung ob WorkTotemType existiert(keine Verwendung von Jobsmithonly)
					if (Village.HasBuildingExisted(Definition.Job.WorkPlace))
						return true;
				}else
					return true;

			return false;
		}

		public Village GetVillage() {
			return Village;
		}

		public void SetRefuseNightTeleport() {
			_refuseNightTeleport = true;
		}

		public void ClearRefuseNightTeleport() {
			_refuseNightTeleport = false;
		}

		public void WalkQuickly(double speedBoost) {
			EntityLogic.WalkQuickly(speedBoost);
		}

		public void OverrideOutfit(CharacterOutfit outfit) {
			Outfit = outfit;
			EntityLogic.SetOutfit(outfit);
		}

		public void RestoreOriginalOutfit() {
			Outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(Definition.InitialOutfit);
			EntityLogic.SetOutfit(Outfit);
		}

		/// <summary>
		/// Does nothing before EntityLogic is bound. Unless night teleport is refused or the job
		/// works overnight, the villager is teleported to its roomie player's home, else its home
		/// totem, else the tavern unless IgnoreTavern is set. If no target or point is found, it
		/// returns without resetting.
		/// </summary>
		public void ReturnHome() {
			if (EntityLogic == null) return;
			if (!_refuseNightTeleport && (!HasJob() || !Definition.Job.WorkOvernight)) {
				Totem target = null;
				if (!String.IsNullOrEmpty(RoomieOf)) {
					Village.TryGetValidPlayerHome(RoomieOf, out target);
				}
				if (target == null) target = HomeTotem;
				if (target == null) {
					if (Definition.IgnoreTavern || !Village.TryGetValidTotemOfType("dornenor.totem.workplace.Tavern", out target)) {
						return;
					}
				}
				if (target == null) throw new Exception("Target was still null by the time we got here");
				{
					PathWalkTarget point;
					Waypoint unused1;
					if (!target.TryPickRandomObjectPointWithinTotem(Village.VillageDirector.UniverseFacade, out point, out unused1)) {
						return;
					}
					Teleport(point);
				}
			}

			// Every path that reaches here resets the villager: it clears the speech line, stops
			// movement, emotes, paths, scripts and timers, unequips, and restarts through GoIdle.
			Say("", NotificationParams.EmptyParams, false, EntityId.NullEntityId);
			Stop();
			StopEmotes();
			StopFollowingPath();
			_coroutines.Clear();
			EquipItem(Item.NullItem);
			SuppressLook = false;
			_timers.Clear();
			GoIdle();
		}

		/// <summary>
		/// Shifts by one on X and Z like Teleport(PathWalkTarget), but lifts Y by ShoulderHeight
		/// alone; for example, 1.6 gives Y plus 1.6.
		/// </summary>
		public Vector3D PathWalkTargetToPosition(PathWalkTarget target) {
			Vector3D pos = target.Position.ToVector3D();
			pos.X += 1;
			pos.Z += 1;
			pos.Y += Design.ResolveBodyType().ShoulderHeight;
			return pos;
		}

		public VillagerId GetID() {
			return Id;
		}

		public bool IsActiveQuestTaken() {
			return ActiveQuestTaken;
		}

		public string GetCode() {
			return Definition.Code;
		}

		public void SetViaArrivalQuest() {
			ViaArrivalQuest = true;
		}

		public bool WasViaArrivalQuest() {
			return ViaArrivalQuest;
		}

		public void SetShowEntityOnMap() {
			EntityLogic.SetShowOnMap();
		}

		public void SetHideEntityOnMap() {
			EntityLogic.SetHiddenOnMap();
		}

		public void SetSuppressLook(bool suppress) {
			SuppressLook = suppress;
		}

		public bool HasRequiredQuestsForReputationLevel(ReputationLevel rep, out string[] quests) {
			return Definition.RequiredReuptationQuests.TryGetValue(rep.Code, out quests);
		}

		public bool IsExpired() {
			return Expired;
		}

		public void Dispose() {
			Expired = true;
		}

		/// <summary>
		/// Only the first player to ask becomes the roomie, and only then is the achievement
		/// registered.
		/// </summary>
		public void SetRoomie(PlayerEntityLogic player) {
			if (String.IsNullOrEmpty(RoomieOf)) {
				RoomieOf = player.Uid();
				player.Achievements().RegisterMiscAchievement("setRoomie");
			}
		}

		public bool HasRoomie() {
			return !String.IsNullOrEmpty(RoomieOf);
		}

		public void SetStayingStill(bool still) {
			StayingStill = still;
		}

		public bool OverrideGiftCap() {
			return Definition.OverrideGiftCap;
		}

		/// <summary>
		/// Falls back to the definition name when no dialogue store location is set.
		/// </summary>
		public string GetDialogueStorageString() {
			string dirName = Definition.DialogueStoreLocation;
			if (string.IsNullOrEmpty(dirName)) {
				dirName = Definition.Name;
			}
			return dirName;
		}

		public bool IsNextToMainTool() {
			return _nextToMainTool;
		}

		public void ResistPushing() {
			EntityLogic.ResistPushing();
		}

		public void StopResisting() {
			EntityLogic.StopResisting();
		}

		/// <summary>
		/// Keeps the highest value seen; lower or equal values are ignored.
		/// </summary>
		public void SetHighestReputation(int rep) {
			if (rep <= HighestReputation) return;
			HighestReputation = rep;
		}

		/// <summary>
		/// Throws if called from inside Update's coroutine loop. Otherwise it drops all scripts,
		/// and Update calls GoIdle once the timers are empty too.
		/// </summary>
		public void ForceResetCoroutines() {
			if (_currentlyDoingScripts) throw new Exception("Cannot clear Coroutines while performing scripts.");
			_coroutines.Clear();
			SuppressLook = false;
		}

		/// <summary>
		/// Both the definition and this villager's own flag must allow gifts.
		/// </summary>
		public bool AcceptsGifts() {
			return Definition.AcceptsGifts && _canBeGiftedTo;
		}

		public void SetCanBeGiftedTo(bool value) {
			_canBeGiftedTo = value;
		}

		public bool IsVip() {
			return false;
		}

		/// <summary>
		/// Keyed by player Uid, so a repeat request from the same player replaces the earlier day.
		/// </summary>
		public void SetTemporaryStay(PlayerEntityLogic player, int day) {
			if (player == null) return;
			_temporaryStayRequests[player.Uid()] = day;
		}

		/// <summary>
		/// True when any request's day plus one is at least the given day. For example, a request
		/// made on day 7 holds through day 8 and lapses on day 9.
		/// </summary>
		public bool IsTemporaryStayRequested(int day) {
			if (_temporaryStayRequests.Count <= 0) return false;
			foreach (KeyValuePair<string, int> kvp in _temporaryStayRequests) {
				if (kvp.Value + 1 < day) {
				} else return true;
			}
			return false;
		}

		/// <summary>
		/// Same day-plus-one rule, checked for one player only.
		/// </summary>
		public bool HasPlayerRequestedTemporaryStay(PlayerEntityLogic player, int day) {
			if (player == null) return false;
			int d;
			if (_temporaryStayRequests.TryGetValue(player.Uid(), out d)) return d + 1 >= day;
			return false;
		}

		public void ClearTemporaryStayRequest(PlayerEntityLogic player) {
			if (player == null) return;
			_temporaryStayRequests.Remove(player.Uid());
		}

		/// <summary>
		/// Update throws on a linked template without bounds, so a null or unbounded template
		/// clears the link instead.
		/// </summary>
		public void SetTemporaryBounds(OffmapTemplate template) {
			if (template == null) {
				_temporaryLinkToOffmap = null;
			} else if (!template.Bounds.HasValue) {
				_temporaryLinkToOffmap = null;
			} else _temporaryLinkToOffmap = template;
		}
	}
}
