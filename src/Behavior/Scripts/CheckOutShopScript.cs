/*
 * Sends a villager to a random shop in its village to browse up to five display objects. If any
 * dock emote played, it then goes to the cash register to repeat those emotes before going idle.
 * Each browse walks to an object listed in ShopOptions and waits until the walk ends or a step
 * budget runs out. The villager then lingers looking around and may dock an item, which raises the
 * count that drives the register visit. The villager's look suppression is saved at the start and
 * restored on every exit, whether the script ends normally or breaks off into player dialogue.
 */
namespace Dornenor.Behavior.Scripts
{
    using System.Collections.Generic;
    using Plukit.Base;
    using Dornenor.Behavior.Entities;
    using Dornenor.Core;
    using Dornenor.Items;
    using Tiles;
    using Dornenor.Logic;

    public class CheckOutShopScript : IScript
    {

        public static CheckOutShopScript Instance = new CheckOutShopScript();

        /// <summary>
        /// Full-speed, non-wandering walk settings used for every path this script starts.
        /// </summary>
        public static WalkParameters WalkParameters = new WalkParameters { Wandering = false, Slow = false, Unimportant = false };

        // anything without these tags will not be looked at
        public static HashSet<string> ShopOptions = new HashSet<string>
        {
                "dornenor.tileObject.shop.DisplayCaseLeft",
                "dornenor.tileObject.shop.DisplayCaseMiddlePlain",
                "dornenor.tileObject.shop.DisplayCaseMiddleSun",
                "dornenor.tileObject.shop.DisplayCaseRight",
                "dornenor.tileObject.shop.DisplayCaseStandalone",
                "dornenor.tileObject.shop.FurnitureDock",
                "dornenor.tileObject.shop.Mannequin",
                "dornenor.tileObject.shop.ShopShelfMerchant"
        };

        public string Code()
        {
            return "dornenor.script.CheckOutShopScript";
        }
        public IEnumerable<Timestep> Start(Villager villager)
        {
            // Saved so the villager's own look setting comes back afterwards; suppression stays
            // forced on for the whole visit.
            var wasLooking = villager.SuppressLook;
            villager.SetSuppressLook(true);
            Totem shop;

            // With no shop totem everything else is skipped, and the villager goes straight to
            // restoring its look and idling.
            if (villager.Village.TryGetRandomShopTotem(out shop))
            {
                PathWalkTarget target = new PathWalkTarget();
                Waypoint waypoint = null;

                // Number of dock emotes played while browsing; at zero the cash register visit is
                // skipped.
                int count = 0;
                for (int i = 0; i < 5; i++)
                {
                    // Success is judged by the waypoint alone: a null waypoint means no listed
                    // object was found and ends browsing.
                    shop.TryPickObjectPointWithinTotemFromList(villager.Village.VillageDirector.UniverseFacade, ShopOptions, out target, out waypoint, out Vector3I lookPosition);
                    if (waypoint == null)
                    {
                        break;
                    }
                    villager.WalkPath(target, waypoint, WalkParameters, double.MaxValue);

                    // Step budget for reaching the object; when it runs out the path is stopped
                    // and the villager browses wherever it stands.
                    var timeout = villager.Step + 60000000L;

                    // Polled every step: a player interaction breaks off into dialogue, and a
                    // finished path ends the wait early.
                    while (timeout > villager.Step)
                    {
                        if (villager.PeekWasInteracted(out _))
                        {
                            villager.SetSuppressLook(wasLooking);
                            villager.StopFollowingPath();
                            villager.StartScript(PlayerDialogueScript.Instance);
                            yield break;
                        }
                        if (!villager.IsFollowingPath())
                        {
                            break;
                        }
                        yield return villager.Step + 1;
                    }
                    villager.StopFollowingPath();

                    // Lingers for a random span between 6 and 20 seconds' worth of steps.
                    timeout = villager.Step + GameContext.RandomSource.NextLong(Constants.TimestepsPerSecond * 6, Constants.TimestepsPerSecond * 20);
                    // Both start at the default Timestep and are then pushed ahead of the current
                    // step once used, so turning and emoting keep separate pacing.
                    Timestep pickDirectionDelay = new Timestep();
                    Timestep nextEmote = new Timestep();
                    while (timeout > villager.Step)
                    {
                        if (villager.PeekWasInteracted(out _))
                        {
                            villager.SetSuppressLook(wasLooking);
                            villager.StopFollowingPath();
                            villager.StartScript(PlayerDialogueScript.Instance);
                            yield break;
                        }
                        // Waits 500 steps before the timers are checked, so interactions are
                        // noticed only at that interval while lingering.
                        yield return villager.Step + 500;
                        if (nextEmote < villager.Step)
                        {
                            // Turning has its own delay, so several LookAround emotes can play
                            // between heading changes.
                            if (pickDirectionDelay < villager.Step)
                            {
                                // Faces the object's look position, with a random offset of up to
                                // 0.1 either way on the heading's X component so repeated looks
                                // differ slightly.
                                var heading = Heading.FromVector(lookPosition.ToTileCenterVector3D() - villager.Physics().Position);
                                heading.X += GameContext.RandomSource.NextFloat(-0.1f, 0.1f);
                                villager.SmoothSetHeading(heading);
                                pickDirectionDelay = villager.Step + GameContext.RandomSource.Next(2000000, 10000000);
                            }
                            // The next emote is due once the duration returned by this one has
                            // passed.
                            nextEmote = villager.Step + villager.Emote("dornenor.emote.LookAround");
                        }
                    }
                    // About one visit in two docks an item, if Next(2) returns 0 or 1.
                    if (GameContext.RandomSource.Next(2) == 0)
                    {
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end");
                        count++;
                    }
                    // The bound falls from 6 at i = 0 to 2 at i = 4, so with even rolls the chance
                    // of stopping rises from one in six to one in two; five visits is the cap.
                    if (GameContext.RandomSource.Next(6 - i) == 0)
                    {
                        break;
                    }
                }

                // Only a villager that docked something goes to the register.
                if (count > 0)
                {
                    // Here lookPosition becomes the register tile, and the villager aims for a
                    // free tile near it.
                    shop.TryPickObjectPointWithinTotem(villager.Village.VillageDirector.UniverseFacade, "dornenor.tileObject.shop.CashRegister", out target, out waypoint, out Vector3I lookPosition);
                    if (waypoint != null)
                    {
                        // If the register tile can't be read, the walk is skipped, but the facing
                        // and emotes below still happen.
                        if (villager.Village.VillageDirector.UniverseFacade.ReadTile(lookPosition, TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out var tile))
                        {
                            // Searches outward from the register along the negated front of its
                            // tile variant for an empty tile to stand on.
                            shop.TryFindEmptyTile(lookPosition, -tile.Configuration.GetFront(tile.Variant()), tile, villager.Village.VillageDirector.UniverseFacade, out var emptyTile);

                            // Only the position is replaced; the rest of the target from the
                            // register pick stays as it is.
                            target.Position = emptyTile;
                            villager.WalkPath(target, waypoint, WalkParameters, double.MaxValue);

                            var timeout = villager.Step + 60000000L;

                            while (timeout > villager.Step)
                            {
                                if (villager.PeekWasInteracted(out _))
                                {
                                    villager.SetSuppressLook(wasLooking);
                                    villager.StopFollowingPath();
                                    villager.StartScript(PlayerDialogueScript.Instance);
                                    yield break;
                                }
                                if (!villager.IsFollowingPath())
                                {
                                    break;
                                }
                                yield return villager.Step + 1;
                            }

                            villager.StopFollowingPath();
                        }
                    }
                    // Faces the register's look position even when no walk took place.
                    villager.SmoothSetHeading(Heading.FromVector(lookPosition.ToTileCenterVector3D() - villager.Physics().Position));

                    // One begin/end pair per docked item, played once before the wait and again
                    // after it.
                    for (int i = 0; i < count; i++)
                    {
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end");
                    }

                    // Random wait of 3 to 6 seconds' worth of steps, checked every 500 steps for
                    // interactions.
                    var waitTime = villager.Step + GameContext.RandomSource.NextLong(Constants.TimestepsPerSecond * 3, Constants.TimestepsPerSecond * 6);

                    while (waitTime > villager.Step)
                    {
                        if (villager.PeekWasInteracted(out _))
                        {
                            villager.SetSuppressLook(wasLooking);
                            villager.StopFollowingPath();
                            villager.StartScript(PlayerDialogueScript.Instance);
                            yield break;
                        }
                        yield return villager.Step + 500;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
                        yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end");
                    }
                }
            }

            // Normal exit: the saved look setting is restored, the villager stops, and control
            // goes back through GoIdle.
            villager.SetSuppressLook(wasLooking);

            villager.Stop();
            villager.GoIdle();
        }
    }
}
