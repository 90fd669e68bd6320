/*
 * Runs the postman. It walks to a random claimed totem, stands next to it facing the totem's
 * entity, and plays one to three item-docking emotes. Late in the day, or when no claimed totem
 * exists, LeaveTown runs instead. If the village global PostOfficeFinished is set, LeaveTown first
 * drops mail at the grocery store's postbox and handling post through GoToTradingPost. It then
 * walks the postman to an airship landing, where it disappears. Start ends after its emotes
 * without starting another script.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Behavior.Entities;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;

namespace Dornenor.Behavior.Scripts
{
    public class PostmanScript : IScript
    {
        public static PostmanScript Instance = new PostmanScript();
        public static WalkParameters WalkParameters = new WalkParameters { Slow = false, Unimportant = false, Wandering = false };

        public string Code()
        {
            return "dornenor.script.PostmanScript";
        }

        public IEnumerable<Timestep> Start(Villager villager)
        {
            var village = villager.GetVillage();
            var facade = villager.GetFacade();

            // From the configured leave phase of the day cycle onward, the postman goes straight
            // to the leave routine.
            if (facade.DayNightCycle().Phase >= Constants.PostmanLeavePhase)
            {
                foreach (Timestep timestep in LeaveTown(villager, village, facade))
                {
                    yield return timestep;
                }
                yield break;
            }
            var totem = village.PickRandomClaimedTotem();

            if (totem == null)
            {
                Logger.WriteLine("Postman could not find a claimed totem. Swapping to leave routine.");
                foreach (Timestep timestep in LeaveTown(villager, village, facade))
                {
                    yield return timestep;
                }
                yield break;
            }

            // This value is replaced by the out parameter below. If no empty tile exists beside
            // the totem, the script ends without starting anything else.
            var point = PathWalkTarget.FindGoodTargetFromTilePosition(totem.Location(), facade);
            if (!totem.TryGetEmptyTileNextToTotem(facade, out point))
            {
                Logger.WriteLine("Postman could not find tile next to totem: " + totem.Configuration.Code);
                yield break;
            }

            villager.WalkPath(point, totem.Waypoint, WalkParameters, double.MaxValue);
            
            // The outer loop repeats until the postman is within 1.5 units of the target. While it
            // is in a conversation it only waits 10000 timesteps per pass, and it asks for the
            // path again once the conversation is over.
            do
            {
                if (!villager.GetCurrentEngagementInConversation())
                {
                    villager.WalkPath(point, totem.Waypoint, WalkParameters, double.MaxValue);
                    // The inner loop uses a looser 2-unit radius. It also stops when the path ends
                    // or a conversation starts, so the outer loop decides what happens next.
                    while ((villager.Physics().Position - point.Position.ToVector3D()).Length() > 2)
                    {
                        EntityId id;
                        if (villager.PeekWasInteracted(out id))
                        {
                            villager.StopFollowingPath();
                            villager.StartScript(PlayerDialogueScript.Instance);
                            yield break;
                        }
                        if (!villager.IsFollowingPath() || villager.GetCurrentEngagementInConversation()) break;
                        yield return villager.Step + 10000L;
                    }
                }
                yield return villager.Step + 10000L;
            } while ((villager.Physics().Position - point.Position.ToVector3D()).Length() >= 1.5);
            villager.StopFollowingPath();

            TileStateEntityLogic tse;
            // Looks up the entity on the totem's tile so the postman can face it while delivering.
            if (facade.TryFetchTileStateEntityLogic(totem.Location(), TileAccessFlags.None, ChunkFetchKind.NonPlayerEntityAction, EntityId.NullEntityId, out tse))
            {
                villager.LookAt(tse.Entity.Id);
            }

            // If the upper bound is exclusive, as in System.Random, this gives 1 to 3 deliveries.
            var mail = GameContext.RandomSource.Next(1, 4);
            for (var i = 0; i < mail; i++)
            {
                // Each wait adds the emote's returned length to the current step, so the next
                // emote starts after this one.
                yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
                yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end");
                // Adds a random pause of 100 to 500 milliseconds, converted to timesteps, between
                // deliveries.
                yield return villager.GetStep() + GameContext.RandomSource.NextLong(Constants.TimestepsPerMilliSecond * 100, Constants.TimestepsPerMilliSecond * 500);
            }
        }

        public IEnumerable<Timestep> LeaveTown(Villager villager, Village village, IDirectorUniverseFacade facade)
        {
            bool postmanAreCollecting;
            // The flag is read from the server's VillageDirector village, not from the village
            // parameter. The drop-off is also skipped for a villager already staying still.
            if (ServerContext.VillageDirector.Village.Globals.TryGetValue("PostOfficeFinished", out postmanAreCollecting)
                    &&
                postmanAreCollecting
                    &&
                !villager.StayingStill
                )
            {
                foreach (Timestep timestep in GoToTradingPost(villager, village, facade))
                {
                    yield return timestep;
                }
                EntityId id;
                // GoToTradingPost returns early on an interaction without handling it, so the
                // dialogue is started here.
                if (villager.PeekWasInteracted(out id))
                {
                    villager.Stop();
                    villager.StopFollowingPath();
                    villager.StartScript(PlayerDialogueScript.Instance);
                    yield break;
                }
            }

            // Set before heading to the landing. Because the trading-post branch requires the
            // villager not to be staying still, a later leave routine skips the drop-off.
            villager.SetStayingStill(true);

            Totem totem;
            // Without a valid airship landing, or a point inside one, the postman disappears on
            // the spot.
            if (!village.TryGetValidAirshipLanding(out totem))
            {
                villager.Stop();
                villager.StartScript(VillagerDisappearScript.Instance);
                yield break;
            }
            PathWalkTarget spot;
            Waypoint wp;
            if (!totem.TryPickObjectPointWithinTotem(facade, "", out spot, out wp))
            {
                villager.Stop();
                villager.StartScript(VillagerDisappearScript.Instance);
                yield break;
            }
            // On arrival at the landing spot, VillagerDisappearScript runs.
            villager.SetIntendedDestination(spot, wp, VillagerDisappearScript.Instance, 0.2f);
            villager.Stop();
            villager.StartScript(MoveToIntendedDestinationScript.Instance);
        }

        /// <summary>
        /// Uses only the first valid grocery store totem found. If there is none, or the postbox or
        /// handling post cannot be found, it returns early and the leave routine continues.
        /// </summary>
        public IEnumerable<Timestep> GoToTradingPost(Villager villager, Village village, IDirectorUniverseFacade facade)
        {
            var list = new Lyst<Totem>();
            village.TryGetValidTotemsOfType("dornenor.totem.workplace.GroceryStore", list);
            if (!(list.Count > 0)) yield break;
            Waypoint wp;
            PathWalkTarget spot;
            Vector3I tilePos;
            // tilePos receives the postbox tile, which the postman turns to face after arriving.
            if (!list[0].TryPickObjectPointWithinTotem(facade, "dornenor.tileObject.postbox.PostOfficePostbox", out spot, out wp, out tilePos)) yield break;

            villager.WalkPath(spot, wp, WalkParameters, double.MaxValue);
            Timestep timeout = villager.Step + 60000000L;
            while (timeout > villager.Step)
            {
                EntityId id;
                if (villager.PeekWasInteracted(out id))
                {
                    yield break;
                }
                if (!villager.IsFollowingPath()) break;
                yield return villager.Step + 1L;
            }
            villager.StopFollowingPath();

            villager.SmoothSetHeading(Heading.FromVector(tilePos.ToTileCenterVector3D() - villager.Physics().Position));

            // If the upper bound is exclusive, Next(1, 2) returns 1, so one drop-off cycle runs.
            int mail = GameContext.RandomSource.Next(1, 2);
            for (int i = 0; i < mail; i++)
            {
                yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
                yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end");
                yield return villager.GetStep() + GameContext.RandomSource.NextLong(Constants.TimestepsPerMilliSecond * 100, Constants.TimestepsPerMilliSecond * 500);
            }

            if (!list[0].TryPickObjectPointWithinTotem(facade, "dornenor.tileObject.postbox.HandlingPost", out spot, out wp, out tilePos)) yield break;

            villager.WalkPath(spot, wp, WalkParameters, double.MaxValue);
            timeout = villager.Step + 60000000L;
            while (timeout > villager.Step)
            {
                EntityId id;
                if (villager.PeekWasInteracted(out id))
                {
                    yield break;
                }
                if (!villager.IsFollowingPath()) break;
                yield return villager.Step + 1L;
            }
            villager.StopFollowingPath();

            villager.SmoothSetHeading(Heading.FromVector(tilePos.ToTileCenterVector3D() - villager.Physics().Position));

            // The handling-post sequence is fixed: dock, pause, think, dock, pause. Each pause
            // adds 350 milliseconds to the emote's own length.
            yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
            yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end") + Constants.TimestepsPerMilliSecond * 350;
            yield return villager.GetStep() + villager.Emote("dornenor.emote.Thinking") + Constants.TimestepsPerMilliSecond * 350;
            yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.begin");
            yield return villager.GetStep() + villager.Emote("dornenor.emote.DockItem.end") + Constants.TimestepsPerMilliSecond * 350;
            yield break;
        }
    }
}
