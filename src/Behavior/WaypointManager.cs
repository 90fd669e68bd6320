/*
 * Gives villagers waypoint lookups and pathfinding through one village's PathFinder, with a
 * distance cutoff before path searches. Kind codes are resolved through the global waypoint
 * database. Wander lookups use the built-in Any kind, chill spot lookups use the "ChillSpot" code,
 * and totem placement registers a Totem waypoint. Update passes the step and facade on to the
 * PathFinder.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;

namespace Dornenor.Behavior
{
    public class WaypointManager
    {
        public PathFinder PathFinder;

        public WaypointManager(Village village)
        {
            this.PathFinder = new PathFinder(village);
        }

        public void Update(Timestep step, IDirectorUniverseFacade universeFacade)
        {
            this.PathFinder.Update(step, universeFacade);
        }

        public Waypoint FindNearbyWanderWaypoint(Villager villager)
        {
            return this.PathFinder.FindNearbyWaypoint(villager, WaypointDatabase.Any, true, true);
        }

        public bool TryFindPath(Villager villager, PathWalkTarget target, Lyst<Pair<DykstraGridPosition, bool>> gridPathResult, out IEnumerable<Timestep> coroutine)
        {
            // Straight-line distance from the villager's entity to the target's block position.
            var distance = (target.Position.ToVector3D() - villager.EntityLogic.Position()).Length();
            // At or beyond MaximumWaypointCreationDistance no search starts, the coroutine is null
            // and the method returns false.
            if (distance >= Constants.MaximumWaypointCreationDistance)
            {
                coroutine = null;
                return false;
            }

            // The coroutine is passed back exactly as PathFinder.FindPath returns it, with
            // gridPathResult handed on to that call.
            coroutine = this.PathFinder.FindPath(villager, target, gridPathResult);
            return true;
        }

        private IEnumerable<Timestep> FindPath(Villager villager, PathWalkTarget target, Lyst<Pair<DykstraGridPosition, bool>> gridPathResult)
        {
            return this.PathFinder.FindPath(villager, target, gridPathResult);
        }

        public Waypoint FindNearbyChillspot(Villager villager)
        {
            // Get throws if no loaded waypoint file defines the "ChillSpot" code.
            return this.PathFinder.FindNearbyWaypoint(villager, GameContext.WaypointDatabase.Get("ChillSpot"), true, true);
        }

        public Waypoint FindRandomChillspot(Villager villager)
        {
            return this.PathFinder.FindRandomWaypoint(villager, GameContext.WaypointDatabase.Get("ChillSpot"), true, true);
        }

        public Waypoint FindRandomWaypoint(Villager villager, string kind)
        {
            // kind is a code resolved through WaypointDatabase.Get, so an unknown code throws.
            return this.PathFinder.FindRandomWaypoint(villager, GameContext.WaypointDatabase.Get(kind), true, true);
        }

        public Waypoint FindPopulatedWaypoint(Villager villager)
        {
            return this.PathFinder.FindPopulatedWaypoint(villager);
        }

        public Waypoint SetTotemPosition(Vector3I position)
        {
            // Returns the Waypoint that the PathFinder registers for the Totem kind at this
            // position.
            return this.PathFinder.RegisterWaypoint(WaypointDatabase.Totem, position);
        }
    }

}
