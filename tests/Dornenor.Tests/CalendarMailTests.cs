using System;
using System.Diagnostics;
using Dornenor.Data;
using Dornenor.Player;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Mail sent by code and the mail item, achievements, festival days and weather, driven live:
    /// console lines and PlayerFacade's extended commands in AvatarUpdate packets; the answer read
    /// from UpdateEntity, WeatherUpdate and CalendarUpdate packets.
    /// </summary>
    public class CalendarMailTests {
        private static readonly string Me = Environment.UserName;

        private static Blob Action(string action, Action<Blob> fill) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("action", action);
            fill(blob);
            return blob;
        }

        private static Blob Logic(JoinedClient client) {
            return client.Player.FetchBlob("logic");
        }

        /// <summary>How many inventory entries name this item code.</summary>
        private static int Holds(JoinedClient client, string itemCode) {
            var text = client.Player.FetchBlob("inventory").ToString();
            var count = 0;
            for (var i = text.IndexOf(itemCode); i >= 0; i = text.IndexOf(itemCode, i + 1)) count++;
            return count;
        }

        /// <summary>requestMail as MailboxController asks for the first page; waits for the new mailbox.</summary>
        internal static Blob RequestMail(JoinedClient client) {
            var revision = Logic(client).GetLong("mailRevision", -1);
            client.Avatar(Action(RequestMailCommand.KindCode, b => b.SetLong("offset", 0)));
            client.Until(() => Logic(client).GetLong("mailRevision", -1) != revision, "mailbox");
            return Logic(client).FetchBlob("mailbox");
        }

        internal static void Claim(JoinedClient client) {
            client.Avatar(Action(ClaimMailItemsCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 0); }));
        }

        /// <summary>
        /// /checkMail with an empty mailbox says so; the reward mail arrives by /mailcode; claiming
        /// gives its item, and a second claim gives nothing more; /createMail gives a mail item.
        /// </summary>
        [LiveFact]
        public void MailByCodeIsClaimedOnce() {
            using (var client = JoinedClient.WithCheats()) {
                Assert.Equal("commands.success", client.Command("/checkMail")[0]);
                client.Until(() => client.Notified("dornenor.notifications.mail.NoMail"), "no-mail notification");

                Assert.Equal("commands.mail.success", client.Command("/mailcode dornenor.mail.AchievementReward")[0]);
                client.Until(() => Logic(client).GetLong("mailCount", 0) == 1, "mail");
                Assert.Equal("commands.success", client.Command("/checkMail")[0]);
                var mail = RequestMail(client).FetchBlob("0");
                Assert.Equal("dornenor.mail.item", mail.GetString("kind"));
                Assert.False(mail.GetBool("claimed"));
                Assert.Equal(0, Holds(client, "dornenor.item.tool.WateringCan"));

                Claim(client);
                client.Until(() => Holds(client, "dornenor.item.tool.WateringCan") == 1, "claimed item");
                Assert.True(RequestMail(client).FetchBlob("0").GetBool("claimed"));

                Claim(client);
                RequestMail(client);
                Assert.Equal(1, Holds(client, "dornenor.item.tool.WateringCan"));

                Assert.Equal("commands.mail.success", client.Command("/createMail " + Me + " Hello Welcome")[0]);
                client.Until(() => Holds(client, "dornenor.item.tool.Mail") == 1, "mail item");
            }
        }

        /// <summary>/createMail for another player who is online puts the mail item in the caller's inventory.</summary>
        [LiveFact]
        public void MailItemForAnotherPlayerGoesToTheCaller() {
            using (var client = JoinedClient.WithCheats())
            using (var other = new JoinedClient(client, "Neighbour")) {
                Assert.Equal("commands.mail.success", client.Command("/createMail Neighbour Hello Welcome")[0]);
                client.Until(() => Holds(client, "dornenor.item.tool.Mail") == 1, "mail item");
            }
        }

        /// <summary>
        /// Dropping an item (the inventory screen's dropItem) is the first achievement event, which
        /// unlocks the starter achievement and tells the client; /forceAchievement knows the codes.
        /// </summary>
        [LiveFact]
        public void DroppingAnItemUnlocksTheStarterAchievement() {
            using (var client = JoinedClient.WithCheats()) {
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.tool.Hoe")[0]);
                client.Until(() => Holds(client, "dornenor.item.tool.Hoe") == 1, "hoe");
                Assert.False(client.Notified("dornenor.notifications.AchievementUnlocked"));

                client.Avatar(Action("dropItem", b => { b.SetLong("index", 0); b.SetLong("commandId", 1); }));
                client.Until(() => client.Notified("dornenor.notifications.AchievementUnlocked"), "achievement notification");

                Assert.Equal("commands.success", client.Command("/forceAchievement dornenor.achievement.ThrowBall")[0]);
                Assert.Equal("commands.forceAchievement.noSuchAchievement", client.Command("/forceAchievement dornenor.achievement.Nothing")[0]);
            }
        }

        /// <summary>
        /// /sun sends the clients the season's sunny weather (its own pick, not SetWeather's, which
        /// CommandTests' /weather rain takes); /snow first, so that the sunny weather comes from /sun.
        /// </summary>
        [LiveFact]
        public void SunCommandSendsTheSeasonsSunnyWeather() {
            using (var client = JoinedClient.WithCheats()) {
                var weather = BlobAllocator.Blob(true);
                foreach (var change in new[] { new[] { "snow", "dornenor.weather.LightSnow" }, new[] { "sun", "dornenor.weather.Sunny.Spring" } }) {
                    Assert.Equal("commands." + change[0] + ".success", client.Command("/" + change[0])[0]);
                    var watch = Stopwatch.StartNew();
                    while (weather.GetString("weather", "") != change[1]) {
                        Assert.True(watch.Elapsed.TotalSeconds < 20, "no weather " + change[1]);
                        var packet = client.NextOf(DataPacketKind.WeatherUpdate);
                        packet.ApplyData(weather);
                        packet.Recycle();
                    }
                }
            }
        }

        /// <summary>Reads packets until the calendar shows the day and the notification has come; returns that calendar.</summary>
        private static Blob CalendarUntil(JoinedClient client, long day, string notification) {
            Blob calendar = null;
            var watch = Stopwatch.StartNew();
            while (calendar == null || !client.Notified(notification)) {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "no day " + day + " with " + notification + ":\n" + client.Server.Output);
                var packet = client.Next();
                if (packet.Kind == DataPacketKind.CalendarUpdate && packet.Blob.GetLong("day") == day && packet.Blob.Contains("festivals"))
                    calendar = packet.Blob.Clone();
                packet.Recycle();
            }
            return calendar;
        }

        /// <summary>
        /// Advancing the calendar to the flower festival's first day starts it: the client is told
        /// and its calendar shows the day and the festival's days; two days on it has ended.
        /// </summary>
        [LiveFact]
        public void FestivalStartsWhenTheCalendarReachesIt() {
            using (var client = JoinedClient.WithCheats()) {
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 216")[0]);
                var calendar = CalendarUntil(client, 9, "dornenor.notifications.festival.FestivalStarted");
                Assert.Equal("dornenor.season.Spring", calendar.GetString("seasonCode"));
                var festival = calendar.FetchBlob("festivals").FetchBlob("0");
                Assert.Equal("dornenor.festival.FlowerDay", festival.GetString("code"));
                Assert.Equal(10, festival.FetchBlob("days").GetLong("0"));

                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 48")[0]);
                client.Until(() => client.Notified("dornenor.notifications.festival.FestivalEnded"), "festival end");
            }
        }
    }
}
