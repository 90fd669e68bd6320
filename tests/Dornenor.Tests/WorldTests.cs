/*
 * Runs world generation, storage and a few pure helpers against live servers, reading replies and
 * chunk data straight off a JoinedClient's connection. Command writes a ConsoleMessage packet and
 * returns the first ConsoleResponse whose key does not start with "server."; Position parses
 * /position's first parameter into a vector. Terrain subscribes to the chunks around a tile and
 * gathers each chunk's 512 tile words, so two worlds can be compared chunk by chunk. The live
 * tests start a new server per seed or storage name and delete any storage in finally blocks,
 * while the two [Fact] tests need no server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dornenor.Data;
using Dornenor.Tiles;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    public class WorldTests {
        /// <summary>Sends a console command as ChatController does; returns the reply key and its first parameter.</summary>
        private static string[] Command(JoinedClient client, string message) {
            // The request blob is given back to the allocator right after the packet is written.
            var blob = BlobAllocator.Blob(true);
            blob.SetString("message", message);
            client.Connection.Write(JoinedClient.Packet(DataPacketKind.ConsoleMessage, blob));
            Blob.Deallocate(ref blob);
            // ConsoleResponse packets whose key starts with "server." are passed over, and reading
            // goes on until the reply to this command arrives.
            while (true) {
                var packet = client.NextOf(DataPacketKind.ConsoleResponse);
                var response = packet.Blob.GetString("response");
                var parameters = packet.Blob.FetchBlob("responseParams");
                // A reply without parameter "0" yields an empty string as its second element.
                var first = parameters.Contains("0") ? parameters.FetchBlob("0").GetString("param") : "";
                // Each packet is recycled only after its strings have been read out of it.
                packet.Recycle();
                if (!response.StartsWith("server.")) return new[] { response, first };
            }
        }

        /// <summary>The player's position as the /position command reports it.</summary>
        private static Vector3D Position(JoinedClient client) {
            var reply = Command(client, "/position");
            Assert.Equal("commands.position.success", reply[0]);
            // Example: a reply "{12.5,30,-4.25}" loses its braces, splits on commas and parses
            // with the invariant culture to (12.5, 30, -4.25).
            var parts = reply[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3D(parts[0], parts[1], parts[2]);
        }

        /// <summary>Subscribes to the chunks around a tile, as ClientWorldManager asks for them, and returns their tiles.</summary>
        private static Dictionary<ChunkKey, uint[]> Terrain(JoinedClient client, Vector3I around) {
            // Offsets of 8 on each axis give up to 27 keys, and the set drops any duplicates.
            var wanted = new HashSet<ChunkKey>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    for (var z = -1; z <= 1; z++)
                        wanted.Add(new ChunkKey(new Vector3I(around.X + x * 8, around.Y + y * 8, around.Z + z * 8)));
            foreach (var key in wanted) {
                var root = BlobAllocator.Blob(true);
                root.FetchBlob("chunk").SetVector3I(key.Vector3I());
                client.Connection.Write(JoinedClient.Packet(DataPacketKind.ChunkSubscribe, root));
                Blob.Deallocate(ref root);
            }
            var terrain = new Dictionary<ChunkKey, uint[]>();
            // The loop counts dictionary entries, so a chunk that is sent twice overwrites its
            // entry and is not counted twice.
            while (terrain.Count < wanted.Count) {
                var packet = client.NextOf(DataPacketKind.ChunkData);
                var key = new ChunkKey(packet.Blob.FetchBlob("chunk").GetVector3I());
                var chunk = Chunk.Deserialize(key, packet.CopyData());
                // The 512 indices cover one chunk. The values are copied into an array so that the
                // chunk can be released on the next line.
                terrain[key] = Enumerable.Range(0, 512).Select(i => chunk.ReadIndex(i).Data).ToArray();
                Chunk.Release(ref chunk, CT.Unknown);
                packet.Recycle();
            }
            return terrain;
        }

        private static Vector3I Tile(Vector3D position) {
            // Floor, unlike a plain int cast, puts -0.5 in tile -1 rather than tile 0, so negative
            // positions map to the tile that contains them.
            return new Vector3I((int)Math.Floor(position.X), (int)Math.Floor(position.Y), (int)Math.Floor(position.Z));
        }

        /// <summary>World generation: a seed always grows the same terrain, another seed a different one.</summary>
        [LiveFact]
        public void SameSeedGrowsSameTerrainOtherSeedAnother() {
            // Two servers on the same seed must give the same spawn tile and identical chunks. A
            // third server on another seed must differ in at least one of those chunks at the
            // first spawn.
            Vector3I spawn;
            Dictionary<ChunkKey, uint[]> first;
            using (var client = new JoinedClient("--seed=thornvale")) {
                spawn = Tile(Position(client));
                first = Terrain(client, spawn);
            }
            using (var client = new JoinedClient("--seed=thornvale")) {
                Assert.Equal(spawn, Tile(Position(client)));
                var again = Terrain(client, spawn);
                Assert.All(first, kv => Assert.Equal(kv.Value, again[kv.Key]));
            }
            using (var client = new JoinedClient("--seed=brambleford")) {
                var other = Terrain(client, spawn);
                Assert.Contains(first, kv => !kv.Value.SequenceEqual(other[kv.Key]));
            }
        }

        /// <summary>World generation: a seed whose spawn village reaches past the map's edge still grows a world the player joins.</summary>
        [LiveFact]
        public void VillagePastTheMapEdgeStillGrowsAWorld() {
            using (var client = new JoinedClient("--seed=16")) {
                Assert.NotEmpty(Terrain(client, Tile(Position(client))));
            }
        }

        /// <summary>Keeping the world: after the --local stop (last player left) a restart under another seed serves the kept terrain and player position.</summary>
        [LiveFact]
        public void WorldAndPlayerSurviveStopAndRestart() {
            var storage = "Keep" + Programs.FreePort();
            try {
                Vector3D moved;
                Vector3I spawn;
                Dictionary<ChunkKey, uint[]> terrain;
                using (var client = new JoinedClient("--seed=thornvale", storage)) {
                    Assert.Equal("commands.enablecheats.success", Command(client, "/enablecheats")[0]);
                    spawn = Tile(Position(client));
                    terrain = Terrain(client, spawn);
                    // Doubled braces in the format string produce literal braces. A spawn of (10,
                    // 20, 30) gives "/teleport {15.5,22,26.5}".
                    var target = string.Format(CultureInfo.InvariantCulture, "/teleport {{{0},{1},{2}}}", spawn.X + 5.5, spawn.Y + 2, spawn.Z - 3.5);
                    Assert.Equal("commands.teleport.success", Command(client, target)[0]);
                    moved = Position(client);
                    // The last argument is a precision of two decimal places.
                    Assert.Equal(spawn.X + 5.5, moved.X, 2);
                    // Closing the only connection makes the --local server stop. The test then
                    // waits up to 60 for "Server stopped." before looking for chunks_* folders in
                    // the storage.
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                    Assert.NotEmpty(Directory.GetDirectories(Path.Combine(Programs.Root, "LocalContent", storage), "chunks_*"));
                }
                // The restart uses a different seed. Matching position and terrain can therefore
                // only come from the kept storage, not from generation.
                using (var client = new JoinedClient("--seed=brambleford", storage)) {
                    var back = Position(client);
                    Assert.Equal(moved.X, back.X, 2);
                    Assert.Equal(moved.Y, back.Y, 2);
                    Assert.Equal(moved.Z, back.Z, 2);
                    var again = Terrain(client, spawn);
                    Assert.All(terrain, kv => Assert.Equal(kv.Value, again[kv.Key]));
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>Keeping the world: a saved layout that fails to load (a cut-off worldGen.bsdb) stops the start and is not written over by a new island.</summary>
        [LiveFact]
        public void LayoutThatFailsToLoadIsNotWrittenOver() {
            var storage = "Layout" + Programs.FreePort();
            try {
                using (var client = new JoinedClient("", storage)) {
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                var layout = Path.Combine(Programs.Root, "LocalContent", storage, "worldGen.bsdb");
                var cut = File.ReadAllBytes(layout);
                // Keeping only the first half of worldGen.bsdb leaves a layout that cannot be read
                // in full.
                cut = cut.Take(cut.Length / 2).ToArray();
                File.WriteAllBytes(layout, cut);
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + Programs.FreePort() + " --storage=" + storage + " --name=" + storage)) {
                    // The wait ends when the server exits or prints its generator version line.
                    // The server is then disposed, before the file is read again.
                    Programs.WaitFor(() => server.HasExited || server.Output.Contains("World generator version") ? server : null);
                }
                // The file must still hold exactly the halved bytes, which shows that no new
                // layout was written over it.
                Assert.Equal(cut, File.ReadAllBytes(layout));
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }

        /// <summary>A model's collision boxes merge when the merge adds no volume: two unit boxes side by side make one 2x1x1 box.</summary>
        [Fact]
        public void SideBySideCollisionBoxesMerge() {
            var left = new CollisionBoxF { Min = Vector3F.Zero, Max = Vector3F.One };
            var right = new CollisionBoxF { Min = Vector3F.UnitX, Max = new Vector3F(2, 1, 1) };
            CollisionBoxF merged;
            // The boxes share the face at x = 1, so the merged box spans from the origin to (2, 1,
            // 1).
            Assert.True(left.TryMerge(right, out merged));
            Assert.Equal(new Vector3F(2, 1, 1), merged.Max);
        }

        /// <summary>The world folder rule: storage names that fail IsValidServername are refused and make no folder.</summary>
        [Fact]
        public void InvalidStorageNamesAreRefused() {
            Programs.EnterOut();
            string root, path;
            // Each name must throw and must leave no folder behind. The check trims the name, so "
            // Spaced" is also looked for without its leading space.
            foreach (var name in new[] { "ab", "../Escape", "bad?name", "CON", " Spaced", "WayTooLongAStorageName" }) {
                Assert.Throws<Exception>(() => GameContext.ContentPath(name, out root, out path));
                Assert.False(Directory.Exists(Path.Combine(Programs.Root, "LocalContent", name.Trim())), name);
            }
            // A valid name does create its folder, which the test then removes.
            GameContext.ContentPath("Valid" + Programs.FreePort(), out root, out path);
            Assert.True(Directory.Exists(path));
            Directory.Delete(path);
        }
    }
}
