/*
 * Has a villager fish from where it stands when three things hold: the village has a valid fishing
 * spot totem, a fishable tile with sky above lies near its feet, and its active item has a
 * FishingComponent. Start then turns toward the water, casts, waits, hooks, reels and catches,
 * with emote durations setting most yields and two polling phases of random length. A conversation
 * request or a player interaction ends fishing early with the end emote and an unequip. If any
 * requirement fails, the villager plays the No emote and switches to WanderScript.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Behavior.Scripts {
    public class FishScript : IScript {
        /// <summary>
        /// Scan depth: from the feet level down to three levels below, four levels in all.
        /// </summary>
        private const int VerticalHeightCheck = 3;
        /// <summary>
        /// Scan half-width: 2 gives x and z offsets of -2 to +2, a 5 by 5 area.
        /// </summary>
        private const int HorizontalRaidusCheck = 2;
        
        public static FishScript Instance = new FishScript();

        public static WalkParameters WalkParameters = new WalkParameters {
            Slow = false,
            Unimportant = false,
            Wandering = false
        };

        public string Code() {
            return "dornenor.script.FishScript";
        }

        /// <summary>
        /// Returns the first tile that has fishables and sky directly above it, scanning in x, then
        /// z, then downward order. Each column stops at its first non-sky tile, so tiles deeper
        /// down are skipped. A failed ReadTile on either the tile or the one above it ends the
        /// whole search with false. With feet at (10,64,10) the box covers x and z from 8 to 12 and
        /// y from 64 down to 61.
        /// </summary>
        private bool TryFindFishableBlock(IDirectorUniverseFacade facade,  Vector3I feet, out Vector3I fishablePos, out Tile fishableTile) {
            for (int x = feet.X - HorizontalRaidusCheck; x <= feet.X + HorizontalRaidusCheck; x++) {
                for (int z = feet.Z - HorizontalRaidusCheck; z <= feet.Z + HorizontalRaidusCheck; z++) {
                    for (int y = feet.Y; y >= feet.Y - VerticalHeightCheck; y--) {
                        var pos = new Vector3I(x, y, z);
                        Tile tile;

                        if (facade.ReadTile(pos, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tile)) {
                            if (this.HasFishables(tile.Configuration.Code)) {
                                Vector3I above = new Vector3I(pos.X, pos.Y + 1, pos.Z);
                                Tile tileAbove;
                                if (facade.ReadTile(above, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tileAbove)) {
                                    if (tileAbove.Configuration.Code == Constants.SkyCode) {
                                        fishableTile = tile;
                                        fishablePos = pos;
                                        return true;
                                    }
                                }
                                else {
                                    fishableTile = default(Tile);
                                    fishablePos = Vector3I.Zero;
                                    return false;
                                }
                            }

                            // A fishable tile whose tile above is not sky also reaches this check,
                            // so the scan goes on below it only if its own code is the sky code.
                            if (tile.Configuration.Code != Constants.SkyCode) {
                                break;
                            }
                        }
                        else {
                            fishableTile = default(Tile);
                            fishablePos = Vector3I.Zero;
                            return false;
                        }
                    }
                }    
            }
            
            fishableTile = default(Tile);
            fishablePos = Vector3I.Zero;
            return false;
        }

        /// <summary>
        /// True if any fishable gatherable lists the tile code in its Fishing.SpawnsOn; the list is
        /// fetched from the item database on every call, once per scanned tile.
        /// </summary>
        private bool HasFishables(string tileCode) {
            List<Items.ItemConfiguration> gatherables = GameContext.ItemDatabase.GetFishableGatherables();

            foreach (Items.ItemConfiguration item in gatherables) {
                GatherableComponent gatherComponent = item.Components.Get<GatherableComponent>();
                if (gatherComponent.Fishing.SpawnsOn.Contains(tileCode))
                    return true;    
            }
            
            return false;
        }

        public IEnumerable<Timestep> Start(Villager villager) {
            IDirectorUniverseFacade facade = villager.Village.VillageDirector.UniverseFacade;

            Totem totem;
            if (villager.Village.TryGetValidTotemOfType("dornenor.totem.workplace.FishingSpot", out totem)) {
                Vector3I feet = Vector3I.QhFloor(villager.Entity().Physics.BottomPosition());
                Tile fishableTile;
                Vector3I fishablePos;

                if (this.TryFindFishableBlock(facade, feet, out fishablePos, out fishableTile)) {
                    // Only the horizontal X0Z parts of the difference are used, so the heading
                    // stays level whatever the height gap to the water.
                    Heading heading = Heading.FromVector(fishablePos.ToVector3D().X0Z() - villager.EntityLogic.Position().X0Z());
                    // Effects appear at the centre of the tile's top face: +0.5 in x and z, and 1
                    // plus the tile's TopOffset in y.
                    Vector3D effectLocation = fishablePos.ToVector3D() + new Vector3D(.5, 1 + fishableTile.Configuration.TopOffset, .5);
                    
                    ItemStack rod = villager.Entity().Inventory.ActiveItem();
                    if (!rod.IsNull()) {
                        FishingComponent fishComp = rod.Item.GetComponents().GetOrDefault<FishingComponent>();
                        if (fishComp != null) {

                            villager.SmoothSetHeading(heading);
                            // A pause of 1000000 Timestep units gives the smooth heading change
                            // time before the cast emote starts.
                            yield return villager.Step + 1000000L;
                            yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.cast");
                            
                            BaseEffects.EmitParticlesAndSounds(villager.Entity(), effectLocation, fishComp.CastEffect, fishComp.CastSoundGroup);

                            // Next(3, 6) returns 3, 4 or 5, which is multiplied by 1000000
                            // Timestep units.
                            Timestep timeout = villager.Step + GameContext.RandomSource.Next(3, 6) * 1000000;
                            // Starting from the default Timestep lets the first pass play the wait
                            // emote at once; after that it repeats when the previous emote's
                            // duration has passed, while the loop checks every 500 units.
                            Timestep nextEmote = new Timestep();

                            while (timeout > villager.Step) {
                                // A pending conversation request ends fishing with the end emote
                                // and an unequip, but starts no new script.
                                if (villager.PollConversationRequest()) {
                                    yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.end");
                                    villager.EquipItem(Items.Item.NullItem);
                                    yield break;
                                }

                                EntityId id;
                                if (villager.PeekWasInteracted(out id)) {
                                    yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.end");
                                    villager.EquipItem(Items.Item.NullItem);
                                    villager.Stop();
                                    villager.StartScript(PlayerDialogueScript.Instance);
                                    yield break;
                                }

                                if (villager.Step > nextEmote) {
                                    nextEmote = villager.Step + villager.Emote("dornenor.emote.FishingRod.wait");
                                }

                                yield return villager.Step + 500L;
                            }

                            // The second phase mirrors the first, with a fresh 3 to 5 random span
                            // and the reel emote in place of the wait emote.
                            yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.hook");

                            timeout = villager.Step + GameContext.RandomSource.Next(3, 6) * 1000000;
                            nextEmote = new Timestep();

                            while (timeout > villager.Step) {
                                if (villager.PollConversationRequest()) {
                                    yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.end");
                                    villager.EquipItem(Items.Item.NullItem);
                                    yield break;
                                }

                                EntityId id;
                                if (villager.PeekWasInteracted(out id)) {
                                    yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.end");
                                    villager.EquipItem(Items.Item.NullItem);
                                    villager.Stop();
                                    villager.StartScript(PlayerDialogueScript.Instance);
                                    yield break;
                                }

                                if (villager.Step > nextEmote) {
                                    nextEmote = villager.Step + villager.Emote("dornenor.emote.FishingRod.reel");
                                }
                                
                                yield return villager.Step + 500L;
                            }

                            // On a full run through both phases, the catch effect and sound play,
                            // followed by the catch and end emotes.
                            BaseEffects.EmitParticlesAndSounds(villager.Entity(), effectLocation, fishComp.CatchEffect, fishComp.CatchSoundGroup);

                            yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.catch");
                            yield return villager.Step + villager.Emote("dornenor.emote.FishingRod.end");
                            yield break;
                        }
                    }
                }
            }

            // Reached when there is no fishing spot totem, no fishable tile nearby, or no active
            // item with a FishingComponent.
            yield return villager.Step + villager.Emote("dornenor.emote.No");
            villager.StartScript(WanderScript.Instance);
        }
    }
}
