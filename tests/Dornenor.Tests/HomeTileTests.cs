using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Placed tiles that do something, live: each is placed from /spawntile's placer (Main on the
    /// ground), aimed at and used with Alt or Main as the client sends them; the result is read from
    /// the tile's entity, the player's entity (inventory, money, notifications, triggered effects)
    /// and /tileAt. The jobs share one server; the sign, which restarts its world, has its own.
    /// </summary>
    public class HomeTileTests : IClassFixture<HomeTileTests.World> {
        public sealed class World : IDisposable {
            internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
            public void Dispose() { Client.Dispose(); }
        }

        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private readonly JoinedClient _client;

        public HomeTileTests(World world) {
            _client = world.Client;
        }

        /// <summary>The placed tile's entity (its logic blob) as the subscribed chunk shows it, or null.</summary>
        private static Blob Logic(JoinedClient client, string tile) {
            var entity = client.Entities.Values.FirstOrDefault(e => e.FetchBlob("logic").GetString("tile", "") == tile);
            return entity == null ? null : entity.FetchBlob("logic");
        }

        /// <summary>When the player's entity last triggered the effect (0: never), and the data it came with.</summary>
        private static long Triggered(JoinedClient client, string effect) {
            return client.Player.FetchBlob("effects").FetchBlob("trigger").GetLong(effect, 0);
        }

        private static Blob TriggerData(JoinedClient client, string effect) {
            return client.Player.FetchBlob("effects").FetchBlob("triggerData").FetchBlob(effect);
        }

        private static long Money(JoinedClient client) {
            return client.Player.FetchBlob("inventory").GetLong("currency", 100);
        }

        /// <summary>Places the tile on the dry ground (dx, dz) from the player, subscribes to its chunk, aims at it with an empty hand; returns where it stands.</summary>
        private static Vector3I Put(JoinedClient client, string tile, int dx, int dz) {
            var ground = client.Ground(dx, dz);
            Assert.Equal("dornenor.tile.Sky", client.TileAt(ground + Up));
            var at = client.Place(tile, ground);
            client.Subscribe(at);
            client.Aim(at);
            client.Slot = Enumerable.Range(0, 10).First(slot => client.Item(slot) == null);
            client.Avatar();
            client.Until(() => Logic(client, tile) != null, tile + " entity");
            return at;
        }

        /// <summary>Door: each Alt on it is a toggle (the painter opens, then closes it) by this player.</summary>
        [LiveFact]
        public void DoorTogglesOnAlt() {
            const string door = "dornenor.tile.door.Door";
            Put(_client, door, 2, 0);
            var revision = Logic(_client, door).GetLong("interactRev", 0);
            foreach (var toggle in new[] { 1, 2 }) {
                _client.Click(ControlAxis.Alt);
                _client.Until(() => Logic(_client, door).GetLong("interactRev", 0) == revision + toggle, "toggle " + toggle);
            }
            Assert.Equal(_client.PlayerId, Logic(_client, door).GetLong("toggledEnt", 0));
        }

        /// <summary>Sign, on its own world: Alt opens its page; the page's setSignData stores the text, which another player sees and a restart keeps.</summary>
        [LiveFact]
        public void SignKeepsItsText() {
            const string sign = "dornenor.tile.sign.Sign";
            var storage = "Sign" + Programs.FreePort();
            Func<JoinedClient, bool> written = client => Logic(client, sign) != null && Logic(client, sign).FetchBlob("data").GetString("text", "") == "Welcome";
            try {
                Vector3I at;
                using (var host = new JoinedClient(JoinedClient.DryLand, storage)) {
                    host.Command("/enablecheats");
                    at = Put(host, sign, 2, 0);
                    host.Click(ControlAxis.Alt);
                    host.Until(() => Triggered(host, "dornenor.effect.ShowSignSettings") != 0, "sign page");
                    host.Avatar(VillagerTests.Act("setSignData", b => b.SetString("text", "Welcome")));
                    host.Until(() => written(host), "text on the sign");
                    using (var guest = new JoinedClient(host, "Guest")) {
                        guest.Subscribe(at);
                        guest.Until(() => written(guest), "text seen by another player");
                    }
                    host.Connection.Dispose();
                    host.Server.WaitFor("Server stopped.", 60);
                }
                using (var client = new JoinedClient(JoinedClient.DryLand, storage)) {
                    client.Subscribe(at);
                    client.Until(() => written(client), "text after a restart");
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>Mailbox: Alt with none waiting says NoMail; with the reward mail waiting it opens the mailbox as /checkMail does, whose item is claimed; the page's close ends the look.</summary>
        [LiveFact]
        public void MailboxOpensWaitingMail() {
            const string mailbox = "dornenor.tile.mail.Mailbox";
            Put(_client, mailbox, -2, 0);
            _client.Click(ControlAxis.Alt);
            _client.Until(() => _client.Notified("dornenor.notifications.mail.NoMail"), "no-mail notification");
            Assert.Equal(0, Triggered(_client, "dornenor.effect.ShowMailbox"));

            Assert.Equal("commands.mail.success", _client.Command("/mailcode dornenor.mail.AchievementReward")[0]);
            _client.Until(() => _client.Player.FetchBlob("logic").GetLong("mailCount", 0) == 1, "mail");
            _client.Click(ControlAxis.Alt);
            _client.Until(() => Triggered(_client, "dornenor.effect.ShowMailbox") != 0, "mailbox shown");
            var revision = _client.Player.FetchBlob("logic").GetLong("mailRevision", -1);
            _client.Avatar(VillagerTests.Act(Dornenor.Player.RequestMailCommand.KindCode, b => b.SetLong("offset", 0)));
            _client.Until(() => _client.Player.FetchBlob("logic").GetLong("mailRevision", -1) != revision, "mail page");
            _client.Avatar(VillagerTests.Act(Dornenor.Player.ClaimMailItemsCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 0); }));
            _client.Until(() => _client.SlotOf("dornenor.item.tool.WateringCan") >= 0, "claimed item");
            _client.Avatar(VillagerTests.Act("closeMailbox"));
            _client.Idle();
        }

        /// <summary>Mail writer: Alt opens the mail counter; its writeMail takes the attached petals and gives a mail item; Main holding it opens the counter again with that mail, taken from the hand for editing.</summary>
        [LiveFact]
        public void MailWriterWritesAndReopensMail() {
            const string writer = "dornenor.tile.mail.MailWriter";
            const string counter = "dornenor.effect.ShowMailCounter";
            Put(_client, writer, 0, 2);
            _client.Click(ControlAxis.Alt);
            _client.Until(() => Triggered(_client, counter) != 0, "mail counter shown");
            Assert.False(TriggerData(_client, counter).GetBool("containsMail", true));

            var money = Money(_client);
            _client.Avatar(VillagerTests.Act("writeMail", b => {
                b.SetString("uid", _client.Player.FetchBlob("logic").GetString("uid"));
                b.SetString("subject", "Hello");
                b.SetString("body", "Welcome");
                b.SetLong("petals", 5);
            }));
            _client.Until(() => _client.SlotOf("dornenor.item.tool.Mail") >= 0 && Money(_client) == money - 5, "mail item for 5 petals");
            _client.Idle();

            var shown = Triggered(_client, counter);
            _client.Slot = _client.SlotOf("dornenor.item.tool.Mail");
            _client.Click(ControlAxis.Main);
            _client.Until(() => Triggered(_client, counter) != shown && _client.SlotOf("dornenor.item.tool.Mail") < 0, "mail counter with the mail");
            Assert.True(TriggerData(_client, counter).GetBool("containsMail"));
            Assert.Equal("Hello", TriggerData(_client, counter).FetchBlob("mail").GetString("subject", ""));
        }

        /// <summary>Clock: its hands follow the game's time; two hours on, the hour hand (twelve-hour dial) has turned a sixth.</summary>
        [LiveFact]
        public void ClockFollowsTheTime() {
            const string clock = "dornenor.tile.clock.Clock";
            Put(_client, clock, 0, -2);
            var before = Logic(_client, clock).GetDouble("hoursPhase");
            Assert.Equal("commands.advanceTime.success", _client.Command("/advanceTime 2")[0]);
            Func<double> turned = () => {
                var half = (Logic(_client, clock).GetDouble("hoursPhase") - before) / 2;
                return half - Math.Floor(half);
            };
            _client.Until(() => Math.Abs(turned() - 2 / 24.0) < 0.02, "hands two hours on");
        }

        /// <summary>Chest: Alt gives its 5 petals and its treasure (wood) and the tile becomes the opened chest.</summary>
        [LiveFact]
        public void ChestGivesItsLootAndOpens() {
            const string chest = "dornenor.tile.chest.Chest";
            const string wood = "dornenor.item.gatherable.Wood";
            var at = Put(_client, chest, -3, 0);
            var money = Money(_client);
            _client.Click(ControlAxis.Alt);
            _client.Until(() => Money(_client) == money + 5 && _client.Notified("dornenor.notifications.receiveMoney"), "petals");
            _client.Until(() => _client.SlotOf(wood) >= 0, "treasure");
            Assert.Equal("dornenor.tile.chest.ChestOpen", _client.TileAt(at));
        }

        /// <summary>Trash can: Main docks the held wood on its site; Alt destroys what is docked.</summary>
        [LiveFact]
        public void TrashCanDestroysWhatIsDocked() {
            const string can = "dornenor.tile.trash.TrashCan";
            const string wood = "dornenor.item.gatherable.Wood";
            Put(_client, can, 0, 4);
            Assert.EndsWith(".success", _client.Command("/spawnitem " + wood)[0]);
            CraftingTests.Dock(_client, wood, "trash");
            _client.Until(() => Equals(CraftingTests.Docked(_client, can, 0), Tuple.Create(wood, 1L)), "wood docked");
            // Alt on the can (its nearest site, not the docked item) runs its interactActionTrigger.
            _client.Docking["nearestSite"] = "trash";
            _client.Click(ControlAxis.Alt);
            _client.Until(() => CraftingTests.Docked(_client, can, 0) == null, "docked wood destroyed");
            _client.Docking.Clear();
            Assert.True(_client.SlotOf(wood) < 0);
        }
    }
}
