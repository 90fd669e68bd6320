/*
 * Runs a villager's side of a conversation with a player as a coroutine that yields the timestep
 * at which it wants to resume. Start watches for an interacting player and builds a DialogueState
 * for them through TryCreateDialogueState. It then checks the player's distance and steps the
 * state's Interact sequence, and it disposes and rebuilds the state whenever the running dialogue
 * asks for a random pool, a transition or a quest. TryCreateDialogueState tries candidates in a
 * fixed order and falls back to the weighted pick in TryPickRandomDialogue. Both methods bump one
 * shared creationCount, which Start resets to zero for a new player or a finished dialogue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Plukit.Base;
using Dornenor.Activities;
using Dornenor.Behavior.Conversation;
using Dornenor.Core;
using Dornenor.Festivals;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Reputation;
using Dornenor.Sky;
using Dornenor.Weather;
using Yarn;
using Color=System.Drawing.Color;

namespace Dornenor.Behavior.Scripts {
	/// <summary>
	/// The only field is the static Instance, so every piece of per-conversation state lives in the
	/// locals of the Start iterator.
	/// </summary>
	public class PlayerDialogueScript : IScript {
		public static PlayerDialogueScript Instance = new PlayerDialogueScript();
		public string Code() {
			return "dornenor.script.PlayerDialogueScript";
		}

		/// <summary>
		/// Collects weighted candidates into the villager's reusable DialogueOptionsSpare list and
		/// picks one with WeighedIndex. The weights are: festival override 70, general 10, weather
		/// 15, theft 20, reputation-unique (the level's own weight), personality 50, roomie 40,
		/// seasonal 10, workplace-missing 90, job 70 and unemployed 15. For example, a villager
		/// with no override, a job in its hours and a personality pool gets the entries 10, 50 and
		/// 70. A Leaving result skips the weighting entirely.
		/// </summary>
		public static bool TryPickRandomDialogue(Villager villager, Entity player, ref int creationCount, out DialogueSpecification result, bool isTutorial = false) {
			// Every call counts toward the limit of 20 below, including calls made from
			// TryCreateDialogueState through the same ref.
			creationCount++;

			// The list is shared across calls and is cleared only after a successful weighted
			// pick.
			var options = villager.DialogueOptionsSpare;
			var time = ServerContext.VillageDirector.UniverseFacade.DayNightCycle();
			// A villager on an active quest that is not staying still offers no general, weather
			// or theft lines.
			bool onActiveQuest = villager.GetActiveQuest() != null && !villager.StayingStill;

			VillagerOverride villagerOverride;
			var hasOverride = villager.Village.VillageDirector.UniverseFacade.TryGetVillagerOverrideFor(villager, out villagerOverride);
			if(hasOverride) {
				// A festival pool comes from the override whenever it has pools, even when the
				// override also suppresses personality.
				if(villagerOverride.DialoguePools.Length > 0) {
					options.Add(new KeyValuePair<double, DialogueSpecification>(
						70f, GameContext.DialogueDatabase.GetRandomDialogueFromPool(
							DialogueType.Festival,
							GameContext.RandomSource.Pick(villagerOverride.DialoguePools))));
				}
			}

			if(!villager.Definition.Personality.SuppressGeneralDialogue && !(hasOverride && villagerOverride.SuppressPersonality)) {
				// A leaving villager with no valid home totem returns a Leaving line at once,
				// ignoring every other candidate.
				if(villager.PreparingToLeaveTown && (villager.HomeTotem == null || !villager.HomeTotem.Valid())) {
					result = GameContext.DialogueDatabase.GetRandomDialogue(DialogueType.Leaving);
					// jump out
					return true;
				} else if(!onActiveQuest) {
                    var playerEntityLogic = player.PlayerEntityLogic;
                    options.Add(new KeyValuePair<double, DialogueSpecification>(
						10d,
						GameContext.DialogueDatabase.GetRandomDialogue(DialogueType.General)));

					WeatherSpecification weatherSpec = ServerContext.VillageDirector.UniverseFacade.GetWeather();
					// Weather lines are offered only during the day and only when the current
					// weather defines pools.
					if(weatherSpec.DialoguePools != null && !time.IsNight) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							15d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.Weather,
								GameContext.RandomSource.Pick(weatherSpec.DialoguePools))));
					}

					// When the personality has no theft pools of its own, the default theft pool
					// name is used.
					if(playerEntityLogic != null && playerEntityLogic.IsThief()) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							20d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.Theft,
								villager.Definition.Personality.TheftDialoguePools != null ? GameContext.RandomSource.Pick(villager.Definition.Personality.TheftDialoguePools) : "dornenor.dialoguePool.Theft")));
					}
				}
			}

			// Reputation, personality, roomie and seasonal lines all depend on the override not
			// suppressing personality.
			if(!hasOverride || !villagerOverride.SuppressPersonality) {
				var reputation = player.PlayerEntityLogic.GetReputation(villager.GetNameCode());
				var uniqueDialoguePools = villager.Definition.UniqueDialoguePools;
				var reputationLevel = GameContext.ReputationDatabase.GetCurrentReputationLevel(reputation);
				// If the player's current level is negative and the villager has a pool for that
				// level, that pool is the only reputation entry, and the personality and roomie
				// lines are skipped.
				if(reputationLevel.Negative && uniqueDialoguePools.TryGetValue(reputationLevel.Code, out var pools)) {
					options.Add(new KeyValuePair<double, DialogueSpecification>(
						reputationLevel.Weight,
						GameContext.DialogueDatabase.GetRandomDialogueFromPool(
							DialogueType.Unique,
							GameContext.RandomSource.Pick(pools))));
				} else {
					// Each key is a reputation level code. Every non-negative level the player
					// meets adds its own entry, so a high reputation can add several unique
					// entries at once.
					foreach(var element in uniqueDialoguePools) {
						var lvlFromUnlock = GameContext.ReputationDatabase.GetReputationLevel(element.Key);
						if(lvlFromUnlock.Negative) {
							continue;
						}
						if(lvlFromUnlock.Meets(reputation)) {
							options.Add(new KeyValuePair<double, DialogueSpecification>(
								lvlFromUnlock.Weight,
								GameContext.DialogueDatabase.GetRandomDialogueFromPool(
									DialogueType.Unique,
									GameContext.RandomSource.Pick(element.Value))));
						}
					}

					if(villager.Definition.Personality.PersonalityDialoguePools != null) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							50d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.Personality,
								GameContext.RandomSource.Pick(villager.Definition.Personality.PersonalityDialoguePools))));
					}

					// Roomie lines require the talking player's Uid to equal the villager's
					// RoomieOf.
					if(villager.Definition.RoomieDialoguePools.Length > 0 && player.PlayerEntityLogic.Uid() == villager.RoomieOf) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							40d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.Roomie,
								GameContext.RandomSource.Pick(villager.Definition.RoomieDialoguePools))));
					}
				}
				// The seasonal line is added after either reputation branch.
				var season = SeasonHelper.FromInt(time.GetSeason());

				if(villager.Definition.Personality.TryGetSeasonalDialogue(season, out var pool)) {
					options.Add(new KeyValuePair<double, DialogueSpecification>(
						10d,
						GameContext.DialogueDatabase.GetRandomDialogueFromPool(
							DialogueType.Personality,
							pool)));
				}
			}

			// this is the critacal check that stops any random dialogue from infinitly recursing
			if(creationCount < 20 && villager.HasJob() && !(hasOverride && villagerOverride.SuppressJob)) {
				// random dialogue should not jump to job dialogue, but when asked for job directly, it wont hit here, its in create dialogue state
				var job = villager.Definition.Job;
				// Job start and end times are converted to day phases so they can be compared with
				// the current cycle.
				var startingTime = time.MinutesToPhase(job.StartingTime);
				var endingTime = time.MinutesToPhase(job.EndingTime);

				if(time.IsBetween(startingTime, endingTime)) {
					// A required workplace with no valid totem of that type in the village gives
					// the missing-workplace line instead of the job line, but only when missing
					// pools exist.
					if(!job.WorkPlace.IsNullOrEmpty() && !villager.Village.HasValidTotemOfType(job.WorkPlace) && job.WorkPlaceMissingPools != null && job.WorkPlaceMissingPools.Length > 0) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							90d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.WorkPlaceMissing,
								GameContext.RandomSource.Pick(job.WorkPlaceMissingPools))));
					} else if(job.DialoguePools != null && job.DialoguePools.Length > 0) {
						options.Add(new KeyValuePair<double, DialogueSpecification>(
							70d,
							GameContext.DialogueDatabase.GetRandomDialogueFromPool(
								DialogueType.Job, 
								GameContext.RandomSource.Pick(job.DialoguePools))));
					}
				}
			} else if(!villager.Definition.Personality.SuppressGeneralDialogue && !(hasOverride && villagerOverride.SuppressJob)) {
				// This branch also runs for a villager who has a job once creationCount has
				// reached 20, so a long chain of transitions yields an unemployed line rather than
				// job talk.
				options.Add(new KeyValuePair<double, DialogueSpecification>(
					15d,
					GameContext.DialogueDatabase.GetRandomDialogue(DialogueType.Unemployed)));
			}

			// The list is sorted ascending by weight before the pick.
			options.Sort((x, y) => x.Key.CompareTo(y.Key));

			// An empty list throws only under a debugger; otherwise the empty list is logged and
			// the method returns false.
			if(options.Count == 0) {
				if(Debugger.IsAttached) {
					throw new Exception("No random dialogue available for villager: " + villager.NameCode);
				}
				Logger.WriteLine("No random dialogue available for villager: " + villager.NameCode);
				result = null;
				return false;
			}
			var index = GameContext.RandomSource.WeighedIndex(options);
			result = options[index].Value;
			options.Clear();
			// If the chosen entry holds a null specification, the result counts as a failure.
			return result != null;
		}

		/// <summary>
		/// Builds a new DialogueState by trying, in order: the introduction, a tool interaction, a
		/// gift, a quest the player holds for this villager, the override primary, the job primary,
		/// the personality primary, and then a random pick. The first candidate that applies wins.
		/// A missing introduction, tool or gift dialogue returns false rather than falling through.
		/// </summary>
		static bool TryCreateDialogueState(Villager villager, Entity player, bool ignoreQuest, bool ignoreJob, ref int creationCount, out DialogueState resultState) {
			creationCount++;
			var time = villager.Village.VillageDirector.UniverseFacade.DayNightCycle();
			var day = time.Day;
			var phase = time.Phase;
			var playerQuestLog = player.PlayerEntityLogic.QuestLog;

			// The state is tied to the villager's dialogue storage string, which HasGreetedPlayer
			// reads below.
			DialogueState state = new DialogueState(villager, player, villager.GetDialogueStorageString());

			// A villager staying still never offers its active quest. It can still reach the
			// quest-log branch below, which ignoreQuest does not guard.
			if(villager.StayingStill)
				ignoreQuest = true;

			// The introduction replaces everything else until the state reports that the player
			// has been greeted.
			if(!state.HasGreetedPlayer() && !villager.Definition.IntroductionDialogue.IsNullOrEmpty()) {
				if(!GameContext.DialogueDatabase.TryGetDialogue(villager.Definition.IntroductionDialogue, out var introduction)) {
					Logger.WriteLine("Failed to find dialog: " + villager.Definition.IntroductionDialogue);
					if(Debugger.IsAttached) {
						GameContext.DialogueDatabase.GetDialogue(villager.Definition.IntroductionDialogue);
					}
					resultState = null;
					return false;
				}

				state.LoadDialogue(introduction);

				resultState = state;
				return true;
			}

			// A tool interaction reuses the personality's primary dialogue, with $toolInteract set
			// so the script can branch on it.
			if(player.PlayerEntityLogic.ToolInteractWithVillager) {
				state.SetDialogueVariable("$toolInteract", new Value(player.PlayerEntityLogic.ToolInteractWithVillager));
				if(!GameContext.DialogueDatabase.TryGetDialogue(villager.Definition.Personality.PrimaryDialogue, out var toolInteractWithVillagerDialogue)) {
					Logger.WriteLine("Failed to find ToolInteractWithVillager dialog: " + villager.Definition.Code + ":" + villager.Definition.Personality.PrimaryDialogue);
					if(Debugger.IsAttached) {
						GameContext.DialogueDatabase.GetDialogue(villager.Definition.Personality.PrimaryDialogue);
					}
					resultState = null;
					return false;
				}

				state.LoadDialogue(toolInteractWithVillagerDialogue);

				resultState = state;
				return true;
			}

			// A gift is handled only when the player holds a non-null item and the villager
			// accepts gifts. The gift variables are set after loading, whichever dialogue was
			// loaded.
			if(!player.PlayerEntityLogic.ItemToGive.Same(Item.NullItem) && villager.AcceptsGifts()) {
				if(villager.Definition.GiftDialogue.IsNullOrEmpty()) {
					DialogueSpecification giving = GameContext.DialogueDatabase.GetRandomDialogue(DialogueType.GiveItem);
					state.LoadDialogue(giving);
				} else {
					if(!GameContext.DialogueDatabase.TryGetDialogue(villager.Definition.GiftDialogue, out var giftDialogue)) {
						Logger.WriteLine("Failed to find dialog: " + villager.Definition.GiftDialogue);
						if(Debugger.IsAttached) {
							GameContext.DialogueDatabase.GetDialogue(villager.Definition.GiftDialogue);
						}
						resultState = null;
						return false;
					}
					state.LoadDialogue(giftDialogue);
				}
				state.SetItemVariable("$gift", player.PlayerEntityLogic.ItemToGive);
				state.SetDialogueVariable("$giftCode", new Value(player.PlayerEntityLogic.ItemToGive.GetItemCode()));
				state.SetDialogueVariable("$giftValue", new Value(villager.EvaluateRegardForItem(player.PlayerEntityLogic.ItemToGive)));

				resultState = state;
				return true;
			}

			// The player's log holds a quest tied to this villager, whether this villager gave it
			// or is its target.
			if(playerQuestLog.TryGetQuestForVillager(villager.Id, out var refQuest)) {
				var quest = refQuest.GetDefintion();

				// This quest is not the villager's current active quest: either the villager is
				// its target, or the quest is stale.
				if(villager.ActiveQuest == null || villager.ActiveQuest.ID != quest.ID) {
					if(villager.Id == quest.Target && villager.Id != quest.Giver) {
						// The window runs through the expiry day plus the following day up to the
						// wake-up phase. With ExpiryDate 5, any phase of day 5 qualifies, day 6
						// qualifies only up to WakeUpTimePhase, and day 7 falls through to the
						// expiry dialogue.
						if(day <= quest.ExpiryDate || (day == quest.ExpiryDate + 1 && phase <= Constants.WakeUpTimePhase)) {
							var result = quest.PickQuestDialogue();
							state.LoadDialogue(result);
							quest.SetupQuestDialogueVariables(state);

							resultState = state;
							return true;
						}
					}

					// Reached by the giver, by a non-target, or after the window closes; the quest
					// is concluded when this dialogue ends.
					var dialogue = quest.PickExpiryDialogue();
					state.LoadDialogue(dialogue);
					quest.SetupQuestDialogueVariables(state);
					state.ConcludeQuestOnDialogueEnd(quest);

					resultState = state;
					return true;
				} else if(!ignoreQuest) {
					var dialogue = quest.PickQuestDialogue();
					state.LoadDialogue(dialogue);
					quest.SetupQuestDialogueVariables(state);

					resultState = state;
					return true;
				}
			}

			// Falls back to non-quest dialogue when the villager has no outstanding quest to offer
			// or quests are being ignored. Otherwise the active quest's start dialogue is loaded
			// in the else branch.
			if(villager.ActiveQuest == null || playerQuestLog.QuestIsCompleted(villager.ActiveQuest) || villager.ActiveQuestTaken || ignoreQuest) {
				VillagerOverride villagerOverride;
				if(villager.Village.VillageDirector.UniverseFacade.TryGetVillagerOverrideFor(villager, out villagerOverride)) {
					if(!villagerOverride.PrimaryDialogue.IsNullOrEmpty()) {
						state.LoadDialogue(GameContext.DialogueDatabase.GetDialogue(villagerOverride.PrimaryDialogue));
						resultState = state;
						return true;
					}
				}

				// The job primary is used only within the job hours, and only when no workplace is
				// required or a valid workplace totem exists.
				if(creationCount < 20 && villager.HasJob() && !ignoreJob) {
					var job = villager.Definition.Job;
					var primaryDialogue = job.PrimaryDialogue;
					if(!primaryDialogue.IsNullOrEmpty()) {
						var universe = villager.Village.VillageDirector.UniverseFacade;
						var localTime = universe.DayNightCycle();
						var startingTime = localTime.MinutesToPhase(job.StartingTime);
						var endingTime = localTime.MinutesToPhase(job.EndingTime);
						if(localTime.IsBetween(startingTime, endingTime)) {
							if(job.WorkPlace.IsNullOrEmpty() || villager.Village.HasValidTotemOfType(job.WorkPlace)) {
								state.LoadDialogue(GameContext.DialogueDatabase.GetDialogue(primaryDialogue));
								resultState = state;
								return true;
							}
						}
					}
				}

				if(!villager.Definition.Personality.PrimaryDialogue.IsNullOrEmpty()) {
					state.LoadDialogue(GameContext.DialogueDatabase.GetDialogue(villager.Definition.Personality.PrimaryDialogue));
					resultState = state;
					return true;
				}

				// The decrement undoes the random pick's own increment, so a fallback pick costs
				// one count per state creation.
				if(TryPickRandomDialogue(villager, player, ref creationCount, out var dialogue, isTutorial: false)) {
					creationCount--;
					state.LoadDialogue(dialogue);
					resultState = state;
					return true;
				}

				resultState = null;
				return false;
			} else {
				var quest = villager.ActiveQuest;
				var startDialogue = quest.PickQuestDialogue();
				state.LoadDialogue(startDialogue);
				quest.SetupQuestDialogueVariables(state);

				resultState = state;
				return true;
			}
		}

		/// <summary>
		/// Coroutine driving one conversation. Each yield returns the absolute timestep to resume
		/// at, and every exit path stops the villager and returns it to idle. The locals survive
		/// across yields, and the inner loop forwards the dialogue state's own steps.
		/// </summary>
		public IEnumerable<Timestep> Start(Villager villager) {
			if(villager.EntityLogic == null) {
				yield break;
			}
			// Clears the held item for the length of the conversation.
			villager.EquipItem(Item.NullItem);
			Timestep pickDirectionDelay = new Timestep();
			Timestep playerFocusGrace = new Timestep();
			Timestep lastInteraction = villager.Step;
			EntityId currentPlayerId = EntityId.NullEntityId;
			string currentPlayerUid = "";
			DialogueState playerState = null;
			Timestep lockInteractionUntil = Timestep.Null;
			bool interactionLockEngaged = false;
			var stateCreationCount = 0;
			while(true) {
				// New interactions are checked for only after the focus grace period has expired.
				if(playerFocusGrace < villager.Step) {
					Entity player = null;
					// A new player is looked for only when there is no current player or the
					// current one has stopped interacting.
					if(currentPlayerId.IsNull() || !villager.PeekWasInteracted(currentPlayerId)) {
						if(villager.PeekWasInteracted(out var playerId)) {
							if(ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
								var pel = player.PlayerEntityLogic;
								// Leaves the loop, ending the coroutine without the usual cleanup
								// calls.
								if(pel.LockedInConversation && pel.ConversationPartner != villager.EntityId) {
									// Player has been interrupted by someone else's conversation.
									break;
								}
								if(!villager.SuppressLook)
									villager.LookAt(player.Id);
								// Keeps the villager on this player for another 5000000 steps
								// before rechecking interactions.
								playerFocusGrace = Timestep.Max(playerFocusGrace, villager.Step + 5000000L);
							}
						}
					}

					// When the player changes, the previous state is rewound to its current node
					// and disposed before a fresh one is built with the counter reset.
					if(player != null && player.Id != currentPlayerId) {
						if(playerState != null) {
							playerState.RestartCurrentNode();
							((IDisposable)playerState).Dispose();
						}
						stateCreationCount = 0;

						// The first state always ignores quests, so the villager's active quest is
						// offered only after the dialogue requests one.
						if(!TryCreateDialogueState(villager, player, ignoreQuest: true, ignoreJob: false, ref stateCreationCount, out var state)) {
							villager.ClearInteractions();
							villager.LookAt(EntityId.NullEntityId);
							villager.Stop();
							villager.GoIdle();
							break;
						}

						playerState = state;
						currentPlayerId = player.Id;
						currentPlayerUid = player.PlayerEntityLogic.Uid();
					}

					// With nobody interacting, a finished dialogue ends the coroutine, while an
					// unfinished one extends the grace period and waits.
					if(player == null) {
						if(playerState != null) {
							if(playerState.DialogueOver) {
								villager.ClearInteractions();
								((IDisposable)playerState).Dispose();
								villager.LookAt(EntityId.NullEntityId);
								villager.Stop();
								villager.GoIdle();
								break;
							} else {
								playerFocusGrace = Timestep.Max(playerFocusGrace, villager.Step + 5000000L);
							}
						}
					}
				}

				if(playerState != null) {
					// Ends the conversation if the player's entity no longer exists.
					if(!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(playerState.Id, out _)) {
						villager.ClearInteractions();
						((IDisposable)playerState).Dispose();
						villager.LookAt(EntityId.NullEntityId);
						villager.Stop();
						villager.GoIdle();
						break;
					}
				}

				// pick a random horizontal heading.
				if(!villager.SuppressLook && pickDirectionDelay < villager.Step) {
					// Picks a random horizontal heading, then waits between 2000000 and 20000000
					// steps before picking the next one.
					Vector2D v = GameContext.RandomSource.NextVector2DInSphere().Normalized();
					Heading heading = Heading.FromVector(new Vector3D(v.X, 0, v.Y));
					villager.SmoothSetHeading(heading);
					pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2000000, 20000000);
				}

				// Without a state there is nothing to run: wait briefly, then stop.
				if(playerState == null) {
					yield return villager.Step + 100000L;

					villager.ClearInteractions();
					villager.LookAt(EntityId.NullEntityId);
					villager.Stop();
					villager.GoIdle();
					break;
				} else {
					var lookingAtPlayer = villager.EntityLogic.IsLookingAtEntity(playerState.Id);
					if(lookingAtPlayer) {
						// Looking at the player postpones the next random heading.
						pickDirectionDelay = Timestep.Max(pickDirectionDelay, villager.Step + 1000000L);
					}

					var distance = (playerState.PlayerPosition() - villager.EntityLogic.Position()).Length();

					// Dialogue advances only inside the minimum distance. Between the minimum and
					// maximum distances, only the cancel check runs.
					if(distance < Constants.VillagerDialogueMinDistance) {
						playerState.SetPlayerDialogueTimeout();

						if(!villager.SuppressLook)
							villager.LookAt(playerState.Id);

						// interactionLockEngaged makes this finish handling run once per completed
						// dialogue. It adds one reputation point, blocks new interactions for
						// DialogueFinishDelay, resets the counter and mails any items the player
						// did not pick up.
						if(!interactionLockEngaged && playerState.DialogueOver) {
							if(!playerState.PickRandomPoolRequested &&
							   !playerState.TransitionToNewRequested &&
							   !playerState.GetQuestRequested) {
								playerState.AdjustReputation(1, ReputationSource.Conversation, playerState.ShowQuestRepNotification && villager.AcceptsGifts());
								interactionLockEngaged = true;
								lockInteractionUntil = villager.Step + Constants.DialogueFinishDelay;
								stateCreationCount = 0;
								playerState.CreateItemMailForUndroppedItems(currentPlayerUid);
								Logger.WriteLine("Dialogue Finished.");
							}
						}

						bool runDialogue = false;
						bool trackInteraction = false;

						// talk to the player when we have the chance
						if(villager.PollWasInteracted(playerState.Id) && villager.Step > lockInteractionUntil) {

							// reshow the options if still waiting on a choice
							if(playerState.WaitingOnOptionChoice && villager.Step > lockInteractionUntil) {
								// continue restarts the outer loop without yielding.
								playerState.ReshowOptions();
								continue;
							}

							// if we're over, start again
							if(playerState.DialogueOver) {
								// A finished dialogue is replaced by a freshly created state
								// before running again.
								interactionLockEngaged = false;
								((IDisposable)playerState).Dispose();
								if(!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(currentPlayerId, out var player)) {
									villager.ClearInteractions();
									((IDisposable)playerState).Dispose();
									villager.LookAt(EntityId.NullEntityId);
									villager.Stop();
									villager.GoIdle();
									break;
								}

								if(!TryCreateDialogueState(villager, player, ignoreQuest: true, ignoreJob: false, ref stateCreationCount, out var state)) {
									villager.ClearInteractions();
									((IDisposable)playerState).Dispose();
									villager.LookAt(EntityId.NullEntityId);
									villager.Stop();
									villager.GoIdle();
									break;
								}
								playerState = state;
							}

							runDialogue = true;
							trackInteraction = true;
						} else if(playerState.WaitingOnOptionChoice) {
							// A polled choice resumes the dialogue; a repeat interaction while
							// still waiting reshows the options instead.
							if(playerState.PollPlayerChoice()) {
								runDialogue = true;
							} else if(villager.PeekWasInteracted(playerState.Id) && villager.Step > lockInteractionUntil) {
								playerState.ReshowOptions();
							}
						} else {
							if(playerState.PlayerEntity != null) {
								if(playerState.PlayerEntity.PlayerEntityLogic != null) {
									// After three seconds with no interaction, a pending choice
									// left on the player's side is consumed and the options screen
									// is closed.
									if(lastInteraction + 3L * Constants.TimestepsPerSecond < villager.Step) {
										if(playerState.PlayerEntity.PlayerEntityLogic.TryConsumeDialogueChoice(out _)) {
											Logger.WriteLine("Somehow managed to get stuck on dialogue screen. Consuming the choice and making them leave dialogue.");
											playerState.PlayerEntity.PlayerEntityLogic.StopShowingDialogueOptions();
										}
									}
								}
							}
						}

						if(runDialogue) {
							// run the dialog state.
							while(true) {
								// Forwards each step the dialogue state yields, so the script
								// moves at the dialogue's pace.
								foreach(var step in playerState.Interact()) {
									yield return step;
								}
								if(trackInteraction)
									lastInteraction = villager.Step;

								// we should pick a random dialogue now
								if(playerState.PickRandomPoolRequested) {
									// A random-pool request loads the new dialogue into the same
									// state and loops back to Interact.
									if(!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(currentPlayerId, out var player)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}

									if(!TryPickRandomDialogue(villager, player, ref stateCreationCount, out var dialogue, false)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}

									playerState.LoadNewDialogue(dialogue);
									continue;
								}

								// we should transition to a new state
								if(playerState.TransitionToNewRequested) {
									// RequestPrimaryPersonalityDialogue sets ignoreJob, so the
									// rebuilt state skips the job primary and goes to the
									// personality primary or a random pick.
									bool ignoreJob = playerState.RequestPrimaryPersonalityDialogue;
									Logger.WriteLine("Transitioning to new Dialogue: " + (ignoreJob ? "Going to primary." : "Selecting any Dialogue."));
									((IDisposable)playerState).Dispose();
									if(!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(currentPlayerId, out var player)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}

									if(!TryCreateDialogueState(villager, player, ignoreQuest: true, ignoreJob: ignoreJob, ref stateCreationCount, out var state)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}
									playerState = state;
									continue;
								}

								// we should pick a quest
								if(playerState.GetQuestRequested) {
									((IDisposable)playerState).Dispose();
									if(!ServerContext.VillageDirector.UniverseFacade.TryGetEntity(currentPlayerId, out var player)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}

									// This is the only creation call with ignoreQuest false, so it
									// is where the villager's active quest can be offered.
									if(!TryCreateDialogueState(villager, player, ignoreQuest: false, ignoreJob: false, ref stateCreationCount, out var state)) {
										villager.ClearInteractions();
										((IDisposable)playerState).Dispose();
										villager.LookAt(EntityId.NullEntityId);
										villager.Stop();
										villager.GoIdle();
										yield break;
									}
									playerState = state;
									continue;
								}
								// No request is pending, so control leaves the inner loop.
								break;
							}
							villager.ClearInteractions();
							// After running, the villager stays focused on this player for another
							// 5000000 steps.
							playerFocusGrace = villager.Step + 5000000L;
						}
					} else if(distance > Constants.VillagerDialogueMaxDistance) {
						villager.ClearInteractions();
						playerState.RestartCurrentNode();
						((IDisposable)playerState).Dispose();
						villager.LookAt(EntityId.NullEntityId);
						villager.Stop();
						villager.GoIdle();
						yield break;
					}

					// The user has walked away and no longer wants to talk to us.
					if(playerState.CancelRequested()) {
						villager.ClearInteractions();
						playerState.RestartCurrentNode();
						villager.LookAt(EntityId.NullEntityId);
						villager.Stop();
						villager.GoIdle();
						yield break;
					}
				}

				// Resumes 1000 steps later for the next check.
				yield return villager.Step + 1000;
			}
		}
	}
}
