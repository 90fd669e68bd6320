/*
 * Holds the descriptive settings of a saved world, all set once in the constructor. Only the two
 * hosting flags can change later, through SetHostingOptions. Creative mode, world size and farm
 * count are nullable, so a definition can leave them unset.
 */
namespace Dornenor.Server {
    public class WorldDefinition {
		
        public string Name { get; private set; }
        public string Storage { get; private set; }
        public bool? CreativeMode { get; private set; }
        public int Day { get; private set; }
        public string WorldGenVersion { get; private set; }
        public long LastPlayed { get; private set; }
        public string Seed { get; private set; }
        public float? WorldSize { get; private set; }
        public int? FarmCount { get; private set; }
        public bool PlayWithFriends { get; private set; }
        public bool DornenorNet { get; private set; }
        public string CreationDate { get; private set; }

        public WorldDefinition(string name, string storage, bool? creative, int day, string worldGenVersion,
            long lastPlayed, string seed, float? worldSize, int? farmCount, bool playWithFriends, bool dornenorNet, string creationDate = "") {
            Name = name;
            Storage = storage;
            CreativeMode = creative;
            Day = day;
            WorldGenVersion = worldGenVersion;
            LastPlayed = lastPlayed;
            Seed = seed;
            WorldSize = worldSize;
            FarmCount = farmCount;
            PlayWithFriends = playWithFriends;
            DornenorNet = dornenorNet;
            CreationDate = creationDate;
        }

        /// <summary>
        /// Updates only the two hosting flags; every other property keeps its constructor value.
        /// </summary>
        public void SetHostingOptions(bool playWithFriends, bool dornenorNet) {
            PlayWithFriends = playWithFriends;
            DornenorNet = dornenorNet;
        }
    }
}
