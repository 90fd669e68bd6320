using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.LivingWorld
{
    /// <summary>
    /// Lets star bits fall at night. Each day change plans a few falls (StarBitsCountRange) at
    /// random moments of the night window (StarBitsWindowStart to StarBitsWindowEnd, across
    /// midnight); when a moment comes, a star bits pickup falls near every player. Falls the
    /// night skipped (time jumped past the window) come down at the next day change instead.
    /// </summary>
    internal sealed class StarBitsManager
    {
        private const string ItemCode = "dornenor.item.generic.StarBits";

        /// <summary>
        /// Planned falls as fractions of the night window, in order; the first are the next due.
        /// </summary>
        private readonly Lyst<double> _pending = new Lyst<double>();

        public StarBitsManager(Universe universe)
        {
        }

        public void Update(Timestep step, Universe universe, bool newDay, int daysPassed)
        {
            var dayNightCycle = universe.DayNightCycle();

            if (newDay)
            {
                // Whatever the last night did not drop (time jumped past it) lands now, then the
                // coming night is planned.
                if (daysPassed > 0 && _pending.Count > 0)
                {
                    for (var i = 0; i < _pending.Count; i++) SpawnForPlayers(universe, true);
                }
                PlanNight();
                return;
            }

            if (_pending.Count == 0) return;

            if (!dayNightCycle.IsBetween(Constants.StarBitsWindowStart, Constants.StarBitsWindowEnd)) return;

            var progress = WindowProgress(dayNightCycle.Phase);
            while (_pending.Count > 0 && _pending[0] <= progress)
            {
                _pending.RemoveAt(0);
                SpawnForPlayers(universe, false);
            }
        }

        public void Store(Blob blob)
        {
            var starBits = blob.FetchBlob("starBits");
            var list = starBits.FetchList("pending");
            list.Clear();
            foreach (var moment in _pending)
            {
                var entry = BlobAllocator.ListEntry();
                entry.SetDouble(moment);
                list.Add(entry);
            }
        }

        public void Restore(Blob blob)
        {
            _pending.Clear();
            Blob starBits;
            if (!blob.TryGetBlob("starBits", out starBits)) return;
            foreach (var entry in starBits.FetchList("pending"))
            {
                _pending.Add(entry.GetDouble());
            }
        }

        private void PlanNight()
        {
            _pending.Clear();
            var range = Constants.StarBitsCountRange;
            var count = GameContext.RandomSource.Next(range.X, range.Y + 1);
            var moments = new double[count];
            for (var i = 0; i < count; i++) moments[i] = GameContext.RandomSource.NextDouble();
            Array.Sort(moments);
            foreach (var moment in moments) _pending.Add(moment);
        }

        /// <summary>
        /// How far the phase is into the night window, 0 at its start and 1 at its end, counting
        /// across midnight when the window wraps.
        /// </summary>
        private static double WindowProgress(float phase)
        {
            double start = Constants.StarBitsWindowStart;
            double end = Constants.StarBitsWindowEnd;
            var length = end > start ? end - start : end + 1.0 - start;
            var into = phase - start;
            if (into < 0) into += 1.0;
            if (length <= 0) return 1.0;
            return Math.Min(1.0, into / length);
        }

        private void SpawnForPlayers(Universe universe, bool landNow)
        {
            Item item;
            if (!TrySpawnStarBitsItem(out item)) return;
            SpawnStarBits(universe, item, landNow);
        }

        /// <summary>
        /// Makes the star bits item; false when the item database has no such item.
        /// </summary>
        public static bool TrySpawnStarBitsItem(out Item item)
        {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("code", ItemCode);
            item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);
            return item != null && item != Item.NullItem;
        }

        public static void SpawnStarBits(EntityUniverseFacade facade, Item item)
        {
            SpawnStarBits(facade, item, false);
        }

        /// <summary>
        /// Drops one star bits pickup for each player: it lands within StarBitsSpawnTargetRadius of
        /// the player, coming from StarBitsSpawnHeight above and up to StarBitsSpawnRadius aside,
        /// aimed so that it reaches the spot falling at half gravity. A late fall starts on its
        /// spot just above the player's height. The item is copied into each pickup, so one item
        /// serves for all.
        /// </summary>
        private static void SpawnStarBits(EntityUniverseFacade facade, Item item, bool landNow)
        {
            var players = new Lyst<Entity>();
            facade.GetPlayers(players);
            var random = GameContext.RandomSource;
            foreach (var player in players)
            {
                if (player.PlayerEntityLogic == null) continue;

                var target = player.Physics.Position + RandomHorizontal(random, Constants.StarBitsSpawnTargetRadius);
                if (landNow)
                {
                    StarBitsEntityBuilder.SpawnStarBits(facade, item, target + new Vector3D(0.0, 2.0, 0.0), Vector3D.Zero);
                    continue;
                }

                var height = Constants.StarBitsSpawnHeight;
                var start = target + RandomHorizontal(random, Constants.StarBitsSpawnRadius) + new Vector3D(0.0, height, 0.0);
                var gravity = Math.Abs(Constants.Gravity.Y) * 0.5;
                var fallSeconds = gravity > 0 ? Math.Sqrt(2.0 * height / gravity) : 1.0;
                var delta = target - start;
                var velocity = new Vector3D(delta.X / fallSeconds, 0.0, delta.Z / fallSeconds);
                StarBitsEntityBuilder.SpawnStarBits(facade, item, start, velocity);
            }
        }

        private static Vector3D RandomHorizontal(DeterministicRandom random, double radius)
        {
            var angle = random.NextDouble() * Math.PI * 2.0;
            // The square root spreads the points evenly over the disc.
            var distance = Math.Sqrt(random.NextDouble()) * radius;
            return new Vector3D(Math.Cos(angle) * distance, 0.0, Math.Sin(angle) * distance);
        }
    }
}
