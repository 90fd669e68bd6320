using System;
using System.Diagnostics;
using System.IO;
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

        private sealed class Player : IDisposable {
            public readonly JoinedClient Client = new JoinedClient();
            public readonly Blob Entity = BlobAllocator.Blob(true);
            public readonly Blob WeatherState = BlobAllocator.Blob(true);
            public Blob Logic => Entity.FetchBlob("logic");

            public Player() {
                try {
                    Assert.Equal("commands.enablecheats.success", Console("/enablecheats"));
                } catch {
                    Client.Dispose();
                    throw;
                }
            }

            public void Dispose() {
                Client.Dispose();
            }

            /// <summary>One extended action as PlayerFacade queues it, in the avatar packet (before the avatar state).</summary>
            public void Command(string action, Action<Blob> fill = null) {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("action", action);
                if (fill != null) fill(blob);
                var stream = new MemoryStream();
                stream.WriteByte(254);
                blob.WriteFull(stream);
                stream.WriteByte(252);
                BlobAllocator.Blob(true).WriteFull(stream);
                stream.Seek(0, SeekOrigin.Begin);
                Client.Connection.Write(JoinedClient.Packet(DataPacketKind.AvatarUpdate, stream));
            }

            public string Console(string line) {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("message", line);
                Client.Connection.Write(JoinedClient.Packet(DataPacketKind.ConsoleMessage, blob));
                string response = null;
                Until(p => { if (p.Kind == DataPacketKind.ConsoleResponse) response = p.Blob.GetString("response"); return response != null; });
                return response;
            }

            /// <summary>Reads packets (applying the player's updates) until done says so.</summary>
            public void Until(Func<DataPacket, bool> done, int seconds = 60) {
                var watch = Stopwatch.StartNew();
                while (true) {
                    Assert.True(watch.Elapsed.TotalSeconds < seconds, "the server never answered:\n" + Client.Server.Output);
                    var packet = Client.Next();
                    if ((packet.Kind == DataPacketKind.UpdateEntity || packet.Kind == DataPacketKind.CreateEntity) && packet.Blob.GetLong("id") == Client.PlayerId)
                        packet.ApplyData(Entity);
                    if (packet.Kind == DataPacketKind.WeatherUpdate)
                        packet.ApplyData(WeatherState);
                    var stop = done(packet);
                    packet.Recycle();
                    if (stop) return;
                }
            }

            public void Wait(Func<Blob, bool> done) {
                Until(p => done(Logic));
            }

            /// <summary>True when the client's notification list holds one with this code.</summary>
            public bool Notified(string code) {
                var list = Logic.FetchBlob("notifications");
                for (var i = 0; i < list.GetLong("count", 0); i++)
                    if (list.FetchBlob(i.ToString()).GetString("code", "") == code) return true;
                return false;
            }

            /// <summary>How many inventory entries name this item code.</summary>
            public int Holds(string itemCode) {
                var text = Entity.FetchBlob("inventory").ToString();
                var count = 0;
                for (var i = text.IndexOf(itemCode); i >= 0; i = text.IndexOf(itemCode, i + 1)) count++;
                return count;
            }

            public void RequestMail() {
                var revision = Logic.GetLong("mailRevision", -1);
                Command(RequestMailCommand.KindCode, b => b.SetLong("offset", 0));
                Wait(l => l.GetLong("mailRevision", -1) != revision);
            }

            /// <summary>Sends a weather command and waits until the client's weather state reads the expected code.</summary>
            public void Weather(string command, string expected) {
                Assert.EndsWith(".success", Console(command));
                Until(p => WeatherState.GetString("weather", "") == expected, 20);
            }
        }

        /// <summary>
        /// /checkMail with an empty mailbox says so; the reward mail arrives by /mailcode; claiming
        /// gives its item, and a second claim gives nothing more; /createMail gives a mail item.
        /// </summary>
        [Fact]
        public void MailByCodeIsClaimedOnce() {
            using (var player = new Player()) {
                Assert.Equal("commands.success", player.Console("/checkMail"));
                player.Until(p => player.Notified("dornenor.notifications.mail.NoMail"));

                Assert.Equal("commands.mail.success", player.Console("/mailcode dornenor.mail.AchievementReward"));
                player.Wait(l => l.GetLong("mailCount", 0) == 1);
                Assert.Equal("commands.success", player.Console("/checkMail"));
                player.RequestMail();
                var mail = player.Logic.FetchBlob("mailbox").FetchBlob("0");
                Assert.Equal("dornenor.mail.item", mail.GetString("kind"));
                Assert.False(mail.GetBool("claimed"));
                Assert.Equal(0, player.Holds("dornenor.item.tool.WateringCan"));

                player.Command(ClaimMailItemsCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 0); });
                player.Until(p => player.Holds("dornenor.item.tool.WateringCan") == 1);
                player.RequestMail();
                Assert.True(player.Logic.FetchBlob("mailbox").FetchBlob("0").GetBool("claimed"));

                player.Command(ClaimMailItemsCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 0); });
                player.RequestMail();
                Assert.Equal(1, player.Holds("dornenor.item.tool.WateringCan"));

                Assert.Equal("commands.mail.success", player.Console("/createMail " + Me + " Hello Welcome"));
                player.Until(p => player.Holds("dornenor.item.tool.Mail") == 1);
            }
        }

        /// <summary>
        /// Dropping an item (the inventory screen's dropItem) is the first achievement event, which
        /// unlocks the starter achievement and tells the client; /forceAchievement knows the codes.
        /// </summary>
        [Fact]
        public void DroppingAnItemUnlocksTheStarterAchievement() {
            using (var player = new Player()) {
                Assert.Equal("commands.spawnItem.success", player.Console("/spawnitem dornenor.item.tool.Hoe"));
                player.Until(p => player.Holds("dornenor.item.tool.Hoe") == 1);
                Assert.False(player.Notified("dornenor.notifications.AchievementUnlocked"));

                player.Command("dropItem", b => { b.SetLong("index", 0); b.SetLong("commandId", 1); });
                player.Until(p => player.Notified("dornenor.notifications.AchievementUnlocked"));

                Assert.Equal("commands.success", player.Console("/forceAchievement dornenor.achievement.ThrowBall"));
                Assert.Equal("commands.forceAchievement.noSuchAchievement", player.Console("/forceAchievement dornenor.achievement.Nothing"));
            }
        }

        /// <summary>/snow, /thunder and /sun each send the clients the weather they switch to.</summary>
        [Fact]
        public void WeatherCommandsReachTheClient() {
            using (var player = new Player()) {
                player.Weather("/snow", "dornenor.weather.LightSnow");
                player.Weather("/thunder", "dornenor.weather.Thunderstorm");
                player.Weather("/sun", "dornenor.weather.Sunny.Spring");
            }
        }

        /// <summary>
        /// Advancing the calendar to the flower festival's first day starts it: the client is told
        /// and its calendar shows the day and the festival's days; two days on it has ended.
        /// </summary>
        [Fact]
        public void FestivalStartsWhenTheCalendarReachesIt() {
            using (var player = new Player()) {
                Assert.Equal("commands.advanceTime.success", player.Console("/advanceTime 216"));
                Blob calendar = null;
                player.Until(p => {
                    if (p.Kind == DataPacketKind.CalendarUpdate && p.Blob.Contains("festivals") && p.Blob.GetLong("day") == 9) calendar = p.Blob.Clone();
                    return calendar != null && player.Notified("dornenor.notifications.festival.FestivalStarted");
                });
                Assert.Equal("dornenor.season.Spring", calendar.GetString("seasonCode"));
                var festival = calendar.FetchBlob("festivals").FetchBlob("0");
                Assert.Equal("dornenor.festival.FlowerDay", festival.GetString("code"));
                Assert.Equal(10, festival.FetchBlob("days").GetLong("0"));

                Assert.Equal("commands.advanceTime.success", player.Console("/advanceTime 48"));
                player.Until(p => player.Notified("dornenor.notifications.festival.FestivalEnded"));
            }
        }
    }
}
