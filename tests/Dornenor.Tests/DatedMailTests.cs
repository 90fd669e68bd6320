using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Mail that MailManager sends by itself when a player's inbox is made or the server starts: update
    /// notes (devMail) to the players of a world saved by an older game version, and the midsummer letter
    /// (postDatedMail, 21 June) within its dates, which a test meets by starting the server under
    /// libfaketime (Debian's faketime package, which .ci/run installs).
    /// </summary>
    public class DatedMailTests {
        /// <summary>The newest mail in the mailbox (/checkMail, then the page's request) is the one named; claimed, its item comes.</summary>
        internal static void ReadAndClaim(JoinedClient client, string code, string item) {
            Assert.Equal("commands.success", client.Command("/checkMail")[0]);
            Assert.Equal(code, CalendarMailTests.RequestMail(client).FetchBlob("0").GetString("code"));
            // Counted, not just looked for: a villager's lost item (a turnip) may lie where the player picks it up.
            Func<long> held = () => Enumerable.Range(0, 40).Select(client.Item).Where(i => JoinedClient.Holds(i, item)).Sum(i => i.GetLong("quantity", 0));
            var before = held();
            CalendarMailTests.Claim(client);
            client.Until(() => held() > before, item + " claimed");
        }

        /// <summary>
        /// A new world's player gets no update notes; the world saved as by an older game (its inbox's saved
        /// version 0.0.1), the next start brings the update notes (devMail, 0.1), read and claimed. On the
        /// real clock the post-dated midsummer letter (21 June) comes only within its dates.
        /// </summary>
        [LiveFact]
        public void UpdateNotesComeToAWorldOfAnOlderVersion() {
            var storage = "Notes" + Programs.FreePort();
            var summer = DateTime.UtcNow >= new DateTime(DateTime.UtcNow.Year, 6, 21) && DateTime.UtcNow <= new DateTime(DateTime.UtcNow.Year, 6, 22) ? 1 : 0;
            try {
                using (var client = new JoinedClient("", storage)) {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    VillagerTests.Wait(client, () => watch.Elapsed.TotalSeconds > 3, "a moment");
                    Assert.Equal(summer, client.Player.FetchBlob("logic").GetLong("mailCount", 0));
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                var mail = new BlobBinding(Path.Combine(Programs.Root, "LocalContent", storage, "mailStorage.bsdb"));
                foreach (var inbox in mail.Get().FetchBlob("mail").FetchBlob("inboxes").KeyValueIteratable) inbox.Value.Blob().SetString("lastWorldGenSaved", "0.0.1");
                mail.Flush();
                using (var client = new JoinedClient("", storage)) {
                    Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                    client.Until(() => client.Player.FetchBlob("logic").GetLong("mailCount", 0) == summer + 1, "the update notes");
                    ReadAndClaim(client, "dornenor.mail.UpdateNotes", "dornenor.item.generic.Book");
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>
        /// The server's clock set to 21 June of this year, 10:00 UTC, and running on from there (libfaketime's
        /// "@" start). Debian's build leaves the monotonic clock real unless told otherwise, and then turns Mono's
        /// absolute monotonic sleeps into negative times (Mono aborts: "clock_nanosleep () returned 22"), so
        /// that clock is faked too.
        /// </summary>
        private static Dictionary<string, string> MidsummerMorning() {
            var library = Directory.GetDirectories("/usr/lib").Select(dir => Path.Combine(dir, "faketime", "libfaketime.so.1")).FirstOrDefault(File.Exists);
            Assert.True(library != null, "libfaketime.so.1 not found under /usr/lib/*/faketime: apt-get install faketime");
            return new Dictionary<string, string> {
                { "LD_PRELOAD", library },
                { "FAKETIME", "@" + DateTime.UtcNow.Year + "-06-21 10:00:00" },
                { "FAKETIME_DONT_FAKE_MONOTONIC", "0" },
            };
        }

        /// <summary>On a server whose clock is within the midsummer letter's dates, a new world's new player finds it in the mailbox, reads it and claims its lantern.</summary>
        [LiveFact]
        public void SummerLetterComesWithinItsDates() {
            using (var client = new JoinedClient(environment: MidsummerMorning())) {
                Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                client.Until(() => client.Player.FetchBlob("logic").GetLong("mailCount", 0) == 1, "the midsummer letter");
                ReadAndClaim(client, "dornenor.mail.SummerLetter", "dornenor.item.generic.Lantern");
            }
        }
    }
}
