using System;
using System.Collections.Generic;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Star bits, live: the falls StarBitsManager plans for the night and /spawnStars. The pickups
    /// are the entities the server shows the client (StarBitsEntityLogic.Store writes the item and
    /// "landed"); Alt on one takes it, as a player takes one it looks at.
    /// </summary>
    public class StarBitsTests {
        private const string StarBits = "dornenor.item.generic.StarBits";

        /// <summary>
        /// /advanceTime 24, then packets until the night transition it starts has ended
        /// (InterruptionUpdate); each packet is also handed to watch. Then the player wakes.
        /// </summary>
        private static void Night(JoinedClient client, Action watch) {
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            VillageGrowthTests.Transition(client, watch);
            client.Wake();
        }

        /// <summary>The star bits pickups the client is shown now, by entity id.</summary>
        private static IEnumerable<KeyValuePair<long, Blob>> Shown(JoinedClient client) {
            return client.Entities.Where(e => e.Value.FetchBlob("logic").Contains("landed") && e.Value.FetchBlob("logic").FetchBlob("item").GetString("code", "") == StarBits);
        }

        /// <summary>
        /// A night plans two or three falls (StarBitsCountRange); when the clock jumps past them, they
        /// fall at the next day change beside the player: within 50 tiles (StarBitsSpawnTargetRadius),
        /// from just above the player's height. One that has landed is taken with Alt into the
        /// inventory. /spawnStars drops more.
        /// </summary>
        [LiveFact]
        public void StarBitsFallNearThePlayerAndArePickedUp() {
            using (var client = JoinedClient.WithCheats(JoinedClient.DryLand)) {
                var feet = client.Feet();
                var player = client.Player.FetchBlob("physics").FetchBlob("position").GetVector3D();
                // The chunks at the height the late falls start from, over the disc they land in; a
                // fall is followed down its own column below.
                client.Subscribe((from x in Enumerable.Range(-8, 17) from z in Enumerable.Range(-8, 17) where x * x + z * z <= 64
                                  select feet + new Vector3I(x * 8, 2, z * 8)).ToArray());
                Night(client, () => { });
                var falls = new Dictionary<long, Vector3D>();
                Night(client, () => {
                    foreach (var star in Shown(client)) falls[star.Key] = star.Value.FetchBlob("physics").FetchBlob("position").GetVector3D();
                });
                Assert.NotEmpty(falls);
                foreach (var at in falls.Values)
                    Assert.True(new Vector3D(at.X - player.X, 0, at.Z - player.Z).Length() <= 50, "star bits at " + at + ", the player at " + player);
                client.Subscribe((from at in falls.Values from y in Enumerable.Range(1, 4) select Vector3I.QhFloor(at) - new Vector3I(0, y * 8, 0)).ToArray());

                long landed = 0;
                client.Until(() => (landed = Shown(client).Where(e => e.Value.FetchBlob("logic").GetBool("landed")).Select(e => e.Key).FirstOrDefault()) != 0, "star bits landed");
                client.LookingAtTile = false;
                client.LookingAtEntity = true;
                client.EntityCursor = landed;
                client.Click(ControlAxis.Alt);
                client.Until(() => client.SlotOf(StarBits) >= 0, "star bits in the inventory");

                Assert.Equal("commands.spawnStars.success", client.Command("/spawnStars 3")[0]);
            }
        }
    }
}
