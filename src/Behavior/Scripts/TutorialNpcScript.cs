/*
 * Runs the tutorial villager until the village global "farmFanTutorialFinished" is true and no
 * temporary stay is requested for the current day. Until then it blocks gifting and night
 * teleport, watches the nearest visible player every 500 steps, greets players who have not been
 * greeted yet and waves at players who have not finished the tutorial. When released, it hands off
 * to the festival totem, to home during the day phase window, or to a weighted random activity.
 * HasGreeted reads the greeting flag from the player's stored dialogue variables. The path, tile
 * and ray caches are allocated once and reused by every line-of-sight check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior.Conversation;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Behavior.Scripts {
    public class TutorialNpcScript : IScript {
        public static TutorialNpcScript Instance = new TutorialNpcScript();

        public string Code() {
            return "dornenor.script.TutorialNpcScript";
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            Timestep dontWaveDelay = new Timestep();
            Timestep pickDirectionDelay = new Timestep();
            Timestep playerFocusGrace = new Timestep();
            Entity player = null;
            EntityId playerId = EntityId.NullEntityId;
            // These buffers and the ray query and result are reused by DialogueState.CanSeePlayer
            // on each pass, and the last two are passed by ref.
            Lyst<Vector3I> pathCache = new Lyst<Vector3I>();
			Lyst<Vector3I> thickPathCache = new Lyst<Vector3I>();
			Lyst<Tile> tilesCache = new Lyst<Tile>();
			EntityUniverseFacade.RayQuery eyeRayCacheQuery = new EntityUniverseFacade.RayQuery();
			EntityUniverseFacade.TerrainRayResult eyeRayCacheResult = new EntityUniverseFacade.TerrainRayResult();

            while (true) {
                IDirectorUniverseFacade facade = villager.GetFacade();
                bool tutorialDone;
                if (villager.GetVillage().Globals.TryGetValue("farmFanTutorialFinished", out tutorialDone) && tutorialDone) {
                    // When a temporary stay is requested, the villager stays in the tutorial loop
                    // even after the tutorial is finished, and gifting is left as it was.
                    if (!villager.IsTemporaryStayRequested(villager.GetFacade().DayNightCycle().Day)) {
                        villager.SetCanBeGiftedTo(true);
                        villager.ClearRefuseNightTeleport();

                        if (facade.HasQuestFestivalStarted("dornenor.festivals.HarvestFestival")) {
                            villager.StartScript(ChillAtQuestFestivalTotem.Instance);
                            yield break;
                        }

                        Dornenor.Sky.DayNightCycle dayNight = facade.DayNightCycle();
                        if (dayNight.Phase > Constants.DawnPhase && dayNight.Phase < Constants.VillagerHomePhase) {
                            // Between DawnPhase and VillagerHomePhase, the villager goes home
                            // whenever Next(10) returns a positive value; otherwise it falls
                            // through to the weighted choice.
                            if (GameContext.RandomSource.Next(10) > 0) {
                                villager.StartScript(ChillAtHomeScript.Instance);
                                yield break;
                            }
                        }

                        // The weights total 72.5. ChillScript carries 30 of that, WanderScript 15,
                        // KickStoneScript 10, CheckOutShopScript 7.5, and ChillAtHomeScript and
                        // ChillAtTavernScript 5 each.
                        villager.StartScript(GameContext.RandomSource.WeighedChoice(new[] {
                            new KeyValuePair<double, Func<IScript>>(5d, () => ChillAtHomeScript.Instance),
                            new KeyValuePair<double, Func<IScript>>(5d, () => ChillAtTavernScript.Instance),
                            new KeyValuePair<double, Func<IScript>>(7.5, () => CheckOutShopScript.Instance),
                            new KeyValuePair<double, Func<IScript>>(10d, () => KickStoneScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(15d, () => WanderScript.Instance), 
                            new KeyValuePair<double, Func<IScript>>(30d, () => ChillScript.Instance), 
                        }));
                        yield break;
                    }
                } else {
                    villager.SetCanBeGiftedTo(false);
                }

                // Repeated on every pass that stays in the tutorial loop.
                villager.SetRefuseNightTeleport();

                EntityId id;
                if (villager.PeekWasInteracted(out id)) {
                    villager.Stop();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }

                // An expired focus grace drops the cached player, which forces a fresh
                // nearest-player search.
                if (playerFocusGrace < villager.Step) {
                    player = null;
                }

                if (player == null) {
                    player = villager.Village.VillageDirector.UniverseFacade.FindNearestNpcVisiblePlayer(villager.EntityId);
                    if (player != null) playerId = player.Id;
                }

                if (player != null) {
                    if (!villager.Village.VillageDirector.UniverseFacade.TryGetEntity(playerId, out player)) {
                        playerId = EntityId.NullEntityId;
                        player = null;
                        playerFocusGrace = new Timestep();
                        // The continue skips the 500-step yield, so the next pass runs at once
                        // with the player cleared.
                        continue;
                    }

                    bool lookingAtPlayer = villager.EntityLogic.IsLookingAtEntity(playerId);
                    if (lookingAtPlayer) {
                        // Timestep.Max only ever pushes these deadlines later, so watching a
                        // player cannot shorten them.
                        pickDirectionDelay = Timestep.Max(pickDirectionDelay, villager.Step + 1000 * 1000L);
                        playerFocusGrace = Timestep.Max(playerFocusGrace, villager.Step + 100 * 1000L);
                    }

                    double dist = (player.Physics.Position - villager.EntityLogic.Position()).Length();
                    // Distance bands are tested in order. For example, an already greeted player
                    // at 4.0 units fails the first test and lands in the under-7.0 band, where the
                    // villager only looks. Within 5.0 units, an ungreeted player who is standing
                    // and can be seen is interacted with.
                    if (dist < 5.0 && !HasGreeted(villager, player)) {
						if (player.Physics.StandingPosition.HasValue && DialogueState.CanSeePlayer(player, villager, pathCache, tilesCache, thickPathCache, ref eyeRayCacheQuery, ref eyeRayCacheResult)) {
                            villager.Interact(player, villager.EntityLogic);
                        }
                    } else if (dist < 7.0) {
                        if (!player.PlayerEntityLogic.NPCsDontStare) villager.LookAt(playerId);
                    } else if (dist > 20.0) {
                        villager.LookAt(EntityId.NullEntityId);
                        playerFocusGrace = new Timestep();
                    } else if (!player.PlayerEntityLogic.NPCsDontStare && !player.PlayerEntityLogic.HasCompletedTutorial) {
                        villager.LookAt(playerId);
                        if (dontWaveDelay < villager.Step) {
                            // A wave happens only while the villager already faces the player. The
                            // next wave waits for the emote's length plus a random 100,000 to
                            // 5,000,000 steps.
                            if (lookingAtPlayer) dontWaveDelay = villager.Step + villager.Emote("dornenor.emote.Wave") + GameContext.RandomSource.NextLong(100000, 5000000);
                        }
                    }
                } else {
                    villager.LookAt(EntityId.NullEntityId);
                    if (pickDirectionDelay < villager.Step) {
                        var h = GameContext.RandomSource.NextVector2DInSphere().Normalized();
                        var heading = Heading.FromVector(new Vector3D(h.X, 0.0, h.Y));
                        villager.SmoothSetHeading(heading);
                        // With no player in view, the villager turns to a random horizontal
                        // heading every 2,000,000 to 20,000,000 steps.
                        pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2 * 1000000, 20 * 1000000);
                    }
                }

                yield return villager.Step + 500L;
            }
        }

        /// <summary>
        /// Reads said_hi from the player's persistent storage, under the blob named by the
        /// villager's dialogue storage string and then yarnVariables. A missing value counts as
        /// 0.0, which means not greeted.
        /// </summary>
        private bool HasGreeted(Villager villager, Entity player) {
            BlobBinding playerStorage = player.PlayerEntityLogic.Storage;
            Blob storageBlob = playerStorage.Get().FetchBlob("persistent").FetchBlob(villager.GetDialogueStorageString()).FetchBlob("yarnVariables");
            return storageBlob.GetDouble("said_hi", 0.0) > 0;
        }
    }
}
