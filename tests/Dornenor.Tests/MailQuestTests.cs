using System;
using System.IO;
using Dornenor.Data;
using Dornenor.Festivals;
using Dornenor.Journal;
using Dornenor.Logic;
using Dornenor.Player;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Mail, journal quests and the festival calendar, driven the way the client drives them:
    /// console lines, and PlayerFacade's extended commands carried in AvatarUpdate packets; the
    /// answer is read from the player's entity blob as UpdateEntity packets bring it.
    /// </summary>
    public class MailQuestTests {
        /// <summary>The local account is named after the OS user (LocalAccountService).</summary>
        private static readonly string Me = Environment.UserName;

        private sealed class Player {
            public readonly JoinedClient Client = new JoinedClient();
            public readonly Blob Entity = BlobAllocator.Blob(true);
            public Blob Logic => Entity.FetchBlob("logic");

            /// <summary>The owner of a local world turns on cheats before console commands answer.</summary>
            public Player() {
                try {
                    Assert.Equal("commands.enablecheats.success", Console("/enablecheats"));
                } catch {
                    Client.Dispose();
                    throw;
                }
            }

            /// <summary>Queues one command as PlayerFacade does and sends it as the client's avatar update.</summary>
            public void Command(string action, Action<Blob> fill = null) {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("action", action);
                if (fill != null) fill(blob);
                var driver = new EntityControllerDriver();
                driver.AddExtendedAction(blob);
                driver.BuildControllerUpdateStream();
                var avatar = new EntityController();
                avatar.HandleControllerUpdate(new Timestep(1), driver.ControllerUpdateStream);
                var stream = new MemoryStream();
                avatar.WriteExtendedActions(stream);
                BlobAllocator.Blob(true).WriteFull(stream); // no avatar state yet
                stream.Seek(0, SeekOrigin.Begin);
                Client.Connection.Write(JoinedClient.Packet(DataPacketKind.AvatarUpdate, stream));
            }

            /// <summary>Sends a console line and returns the server's response key.</summary>
            public string Console(string line) {
                var blob = BlobAllocator.Blob(true);
                blob.SetString("message", line);
                Client.Connection.Write(JoinedClient.Packet(DataPacketKind.ConsoleMessage, blob));
                string response = null;
                Until(p => { if (p.Kind == DataPacketKind.ConsoleResponse) response = p.Blob.GetString("response"); return response != null; });
                return response;
            }

            /// <summary>Applies the player's entity updates until the logic blob satisfies done.</summary>
            public void Wait(Func<Blob, bool> done) {
                Until(p => done(Logic));
            }

            private void Until(Func<DataPacket, bool> done) {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (true) {
                    Assert.True(watch.Elapsed.TotalSeconds < 60, "the server never answered:\n" + Client.Server.Output);
                    var packet = Client.Next();
                    if ((packet.Kind == DataPacketKind.UpdateEntity || packet.Kind == DataPacketKind.CreateEntity) && packet.Blob.GetLong("id") == Client.PlayerId)
                        packet.ApplyData(Entity);
                    var stop = done(packet);
                    packet.Recycle();
                    if (stop) return;
                }
            }

            public long MailRevision() {
                return Logic.GetLong("mailRevision", -1);
            }

            public void RequestMail() {
                var revision = MailRevision();
                Command(RequestMailCommand.KindCode, b => b.SetLong("offset", 0));
                Wait(l => MailRevision() != revision);
            }
        }

        /// <summary>A mail sent to the player arrives in the page requestMail fetches, and markMailRead marks it read.</summary>
        [LiveFact]
        public void MailArrivesAndIsMarkedRead() {
            var player = new Player();
            using (player.Client) {
                Assert.Equal("commands.mail.success", player.Console("/mail " + Me + " Hello Welcome"));
                player.Wait(l => l.GetLong("unreadCount", 0) == 1);
                Assert.Equal(1, player.Logic.GetLong("mailCount"));

                player.RequestMail();
                var mail = player.Logic.FetchBlob("mailbox").FetchBlob("0");
                Assert.Equal("dornenor.mail.player", mail.GetString("kind"));
                Assert.Equal(Me, mail.GetString("sender"));
                Assert.Equal("Hello", mail.GetString("subject"));
                Assert.Equal("Welcome", mail.GetString("body"));
                Assert.False(mail.GetBool("read"));

                player.Command(MarkMailReadCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 0); });
                player.Wait(l => l.GetLong("unreadCount") == 0);
                Assert.Equal(1, player.Logic.GetLong("mailCount"));
                player.RequestMail();
                Assert.True(player.Logic.FetchBlob("mailbox").FetchBlob("0").GetBool("read"));
            }
        }

        /// <summary>A quest in the journal reaches the client's journal, its entry comes on request, and a dailies request answers.</summary>
        [LiveFact]
        public void JournalAnswersQuestAndDailyRequests() {
            var player = new Player();
            using (player.Client) {
                var journal = new PlayerJournalClient();
                Assert.Equal("commands.completeQuest.success", player.Console("/startMainQuest dornenor.test.quest"));
                player.Wait(l => l.FetchBlob("journal").GetLong("revision", -1) > 0);
                journal.Restore(player.Logic.FetchBlob("journal"));
                Assert.Equal("dornenor.test.quest", Assert.Single(journal.OrderedQuests).QuestCode);
                Assert.False(journal.OrderedQuests[0].Complete);

                player.Command(RequestJournalQuestEntryCommand.KindCode, b => b.SetString("entry", "dornenor.test.quest"));
                player.Wait(l => l.FetchBlob("journal").Contains("questRevision"));
                journal.Restore(player.Logic.FetchBlob("journal"));
                Assert.Single(journal.ViewedQuestLines);

                var dailies = journal.DailyRevision;
                player.Command(RequestDailyQuestsCommand.KindCode);
                player.Wait(l => l.FetchBlob("journal").GetLong("dailyRevision", -1) != dailies);
                journal.Restore(player.Logic.FetchBlob("journal"));
                Assert.Empty(journal.Dailies);
            }
        }

        /// <summary>Requests naming what doesn't exist change nothing: mail to an unknown player, marking a mail past the inbox, showing an unknown quest.</summary>
        [LiveFact]
        public void RequestsForMissingThingsChangeNothing() {
            var player = new Player();
            using (player.Client) {
                Assert.Equal("commands.noSuchPlayer", player.Console("/mail Nobody Hello Welcome"));
                Assert.Equal("commands.mail.success", player.Console("/mail " + Me + " Hello Welcome"));
                player.Wait(l => l.GetLong("unreadCount", 0) == 1);

                player.Command(MarkMailReadCommand.KindCode, b => { b.SetLong("offset", 0); b.SetLong("mail", 3); });
                player.Command(RequestJournalQuestEntryCommand.KindCode, b => b.SetString("entry", "dornenor.unknown.quest"));
                player.RequestMail();
                Assert.Equal(1, player.Logic.GetLong("unreadCount"));
                Assert.Equal(1, player.Logic.GetLong("mailCount"));
                Assert.False(player.Logic.FetchBlob("mailbox").FetchBlob("0").GetBool("read"));
                Assert.Equal(-1, player.Logic.FetchBlob("journal").GetLong("questRevision", -1));
            }
        }

        /// <summary>The calendar data the server sends on join lists each festival with its days in the season.</summary>
        [Fact]
        public void CalendarListsFestivalDays() {
            JoinedClient.ClientSideContext();
            var festivals = new FestivalDatabase();
            festivals.Initialize();
            var calendar = BlobAllocator.Blob(true);
            festivals.GetCalendarFestivalData(calendar, Season.Spring);
            var list = calendar.FetchBlob("festivals");
            Blob flowerDay = null;
            for (var i = 0; i < list.GetLong("festCount"); i++)
                if (list.FetchBlob(i.ToString()).GetString("code") == "dornenor.festival.FlowerDay") flowerDay = list.FetchBlob(i.ToString());
            Assert.NotNull(flowerDay);
            Assert.Equal(2, flowerDay.GetLong("daysCount"));
            Assert.Equal(10, flowerDay.FetchBlob("days").GetLong("0"));
            Assert.Equal(11, flowerDay.FetchBlob("days").GetLong("1"));

            Assert.True(festivals.TryGetFestivalForDate(Season.Spring, 11, out var today));
            Assert.Same(today, festivals.Get("dornenor.festival.FlowerDay"));
            Assert.False(festivals.TryGetFestivalForDate(Season.Spring, 12, out today));
        }
    }
}
