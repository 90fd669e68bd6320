/*
 * A map point of one waypoint kind that villagers can check in to and that one villager at a time
 * can reserve. A reservation lapses only when Update runs after its timeout step. CanUseWaypoint
 * looks at the reservation only when the caller asks for a waypoint not in use.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior
{
    public class Waypoint
    {
        public WaypointKind Kind;
        public Vector3I Position { get; private set; }
        public DykstraGridPosition GridPosition { get; private set; }
        public HashSet<VillagerId> CheckedIn { get; private set; }

        private Villager _reserved;
        private Timestep _reservationTimeout;

        public Waypoint(WaypointKind kind, Vector3I position)
        {
            Kind = kind;
            Position = position;
            // The grid position is computed once, because Position cannot change after
            // construction.
            GridPosition = DykstraGrid.WorldPositionToGridPosition(position);
            CheckedIn = new HashSet<VillagerId>();
        }

        public bool CanUseWaypoint(Villager villager, bool requireNotInUse)
        {
            if(!requireNotInUse)
            { 
                return true;
            }

            // The waypoint counts as usable when it is free or already reserved by the villager
            // asking.
            if(_reserved == null || villager == _reserved)
            {
                return true;
            }

            return false;
        }

        public void Update(Timestep step)
        {
            if(_reserved != null && _reservationTimeout < step)
            {
                _reserved = null;
            }
        }

        public void Reserve(Villager villager)
        {
            _reserved = villager;
            // The timeout is two million Timestep units after the villager's current step, and a
            // new Reserve replaces any existing holder.
            _reservationTimeout = villager.Step + (1000L * 1000 * 2);
        }

        public void CancelReserve(Villager villager)
        {
            // Only the current holder can cancel a reservation.
            if(_reserved == villager)
            { 
                _reserved = null;
                _reservationTimeout = Timestep.Null;
            }
        }

        public void CheckIn(Villager villager)
        {
            // CheckedIn is a set, so repeated check-ins by one villager count once.
            CheckedIn.Add(villager.Id);
        }

        public void CheckOut(Villager villager)
        {
            CheckedIn.Remove(villager.Id);
        }
    }
}
