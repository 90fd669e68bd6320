using System.IO;
using System.Linq;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// An item whose definition went with a removed mod, live: a kept world is stopped, the saved shovel's code in the
    /// player's records is changed to one no content defines (as if its mod had gone), and the restarted server keeps
    /// it as a placeholder holding the item's blob, saves it again as it was, and gives the item back once its code is
    /// known again.
    /// </summary>
    public class PlaceholderItemTests {
        private const string Shovel = "dornenor.item.tool.Shovel", Removed = "dornenor.item.mods.Shovel";

        /// <summary>Stops the server as its last player leaves, then swaps the code in the player's saved records (same length).</summary>
        private static void Stop(JoinedClient client, string storage, string from, string to) {
            client.Connection.Dispose();
            client.Server.WaitFor("Server stopped.", 60);
            var records = Directory.GetFiles(Path.Combine(Programs.Root, "LocalContent", storage), "records.bbdb", SearchOption.AllDirectories).Single(f => f.Contains("player-"));
            var text = System.Text.Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(records));
            Assert.Contains(from, text);
            File.WriteAllBytes(records, System.Text.Encoding.GetEncoding(28591).GetBytes(text.Replace(from, to)));
        }

        /// <summary>The item of that kind once the player has one.</summary>
        private static Blob Slot(JoinedClient client, string kind) {
            client.Until(() => client.SlotOf(kind) >= 0, kind);
            return client.Item(client.SlotOf(kind));
        }

        [LiveFact]
        public void ItemOfARemovedModIsKeptAsPlaceholderAndComesBack() {
            var storage = "Keep" + Programs.FreePort();
            try {
                using (var client = new JoinedClient("", storage)) {
                    Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                    Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem " + Shovel)[0]);
                    Slot(client, "dornenor.item.Shovel");
                    Stop(client, storage, Shovel, Removed);
                }
                using (var client = new JoinedClient("", storage)) {
                    Assert.Equal(Removed, Slot(client, "dornenor.item.Placeholder").FetchBlob("item").GetString("code"));
                    Stop(client, storage, Removed, Shovel);
                }
                using (var client = new JoinedClient("", storage)) {
                    Assert.Equal(Shovel, Slot(client, "dornenor.item.Shovel").GetString("code"));
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }
    }
}
