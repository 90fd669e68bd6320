/*
 * Loads every .achievement asset into configurations, split into public and private sets by their
 * public flag, and hands out fresh Achievement instances built with the shared component builders.
 * Initialize parses files on worker threads, gives each public configuration a slot number,
 * resolves requirements, and builds a navigation graph linking each slot to its nearest neighbours
 * in its grid row and column. Every slot must be reachable from slot 0, or loading fails.
 * StoreAchievementSlotData exports per-slot positions, requirement links and navigation directions
 * into a blob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Modding;

namespace Dornenor.Achievements
{

    public sealed class AchievementDatabase
    {
        /// <summary>
        /// Keyed by achievement code; only these public entries receive slots, requirements and
        /// navigation links.
        /// </summary>
        private readonly Dictionary<string, AchievementConfiguration> _achievementConfigurations = new Dictionary<string, AchievementConfiguration>();
        private readonly Dictionary<string, AchievementConfiguration> _privateAchievementConfigurations = new Dictionary<string, AchievementConfiguration>();

        /// <summary>
        /// The index equals AchievementSlot, which Initialize assigns from 0 up to the public count
        /// minus one.
        /// </summary>
        private AchievementConfiguration[] _achievementConfigsBySlot;
        private SlotNavigationNode[] _navigationGraph;

        private Dictionary<string, IAchievementComponentBuilder> _componentBuilders;

        private bool _server;
        
        /// <summary>
        /// Each call builds new Achievement objects with validation off; they carry no progress
        /// until restored.
        /// </summary>
        public List<Achievement> GetAllAchievements() {
            var achievements = new List<Achievement>();
            foreach (var config in _achievementConfigurations)
                achievements.Add(new Achievement(_componentBuilders, config.Value, false, _server));
            
            foreach (var config in _privateAchievementConfigurations)
                achievements.Add(new Achievement(_componentBuilders, config.Value, false, _server));
            
            return achievements;
        }

		public SlotNavigationNode GetNavigationNode(int currentSlot) {
			return _navigationGraph[currentSlot];
		}

		/// <summary>
		/// Public codes are tried first, then private ones; an unknown code yields null.
		/// </summary>
		public Achievement GetAchievement(Blob blob) {
			var code = blob.GetString("code", null);
			AchievementConfiguration config;
			if (this._achievementConfigurations.TryGetValue(code, out config))
				return new Achievement(_componentBuilders, config, false, _server);
			if (this._privateAchievementConfigurations.TryGetValue(code, out config))
				return new Achievement(_componentBuilders, config, false, _server);

			return null;
		}

		public List<AchievementConfiguration> GetAllAchievementConfigurations(bool includePrivate) {
			var ret = new List<AchievementConfiguration>();
			foreach (var pair in _achievementConfigurations) ret.Add(pair.Value);
			if(includePrivate) {
				foreach (var pair in _privateAchievementConfigurations) ret.Add(pair.Value);
			}
			return ret;
		}

		/// <summary>
		/// Only public configurations are searched, and an unknown code throws from the dictionary
		/// indexer.
		/// </summary>
		public AchievementConfiguration GetAchievementConfiguration(string code) {
			return _achievementConfigurations[code];
		}

        public AchievementConfiguration GetAchievementConfiguration(Blob blob) {
			var code = blob.GetString("code", null);
			return _achievementConfigurations[code];
		}

		private void Clear() {
			foreach (var pair in _achievementConfigurations) pair.Value.Dispose();
			_achievementConfigurations.Clear();
            foreach (var pair in _privateAchievementConfigurations)
                pair.Value.Dispose();
            _privateAchievementConfigurations.Clear();
        }

		public void Initialize(bool revalidate, bool server) {
		    _server = server;
			Clear();

			// Builders are keyed by their kind, the same key Achievement looks for in each
			// configuration blob.
			_componentBuilders = Loader.Instance<IAchievementComponentBuilder>().ToStringKeyedDictionary(x => x.Kind());

            var files = (GameContext.AssetBundleManager.FindByExtension(".achievement"));

		    var futures = new List<Future<AchievementConfiguration>>();

		    // Each file is parsed on a worker, and a parsing failure is rethrown as
		    // ContentBuildException naming the file.
		    foreach (var fileCapture in files) {
                futures.Add(GameContext.Worker.Execute<AchievementConfiguration>(() => {
					try {
						var config = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						return new AchievementConfiguration(config);
					}
					catch (Exception e) {
						throw new ContentBuildException("Exception while parsing achievement file: ", fileCapture, e);
					}
				}));
			}

			// Futures are drained in submission order while the worker is pumped, so both
			// dictionaries fill in file order. A duplicate code within the same set makes Add
			// throw.
			foreach (var f in futures) {
			    GameContext.Worker.PumpWhileWaiting(f);

                var result = f.Result();

                if (result.Public)
                    _achievementConfigurations.Add(result.Code, result);
                else
                    _privateAchievementConfigurations.Add(result.Code, result);
			}

			_achievementConfigsBySlot = new AchievementConfiguration[_achievementConfigurations.Count];

			var i = 0;
			// Slots follow the dictionary's enumeration order. Requirements are resolved only
			// after every public configuration is present, so a requirement defined in a later
			// file is still found. Private configurations never resolve a requirement.
			foreach (var pair in _achievementConfigurations) {
				pair.Value.InitialiseRequirement();
				pair.Value.AchievementSlot = i++;
				_achievementConfigsBySlot[pair.Value.AchievementSlot] = pair.Value;
			}

			CreateNavigationGraph();
		    if(revalidate) CheckAchievements();
		}

		/// <summary>
		/// Builds every achievement with validate set to true, which passes that flag to each
		/// component builder.
		/// </summary>
		private void CheckAchievements() {
			var achievements = new List<Achievement>();
			foreach (var config in _achievementConfigurations)
				achievements.Add(new Achievement(_componentBuilders, config.Value, true, _server));

            foreach (var config in _privateAchievementConfigurations)
                achievements.Add(new Achievement(_componentBuilders, config.Value, true, _server));

			foreach (var achievement in achievements) achievement.CheckAchievement();
		}

		/// <summary>
		/// Holds the neighbour slot index in each direction; -1 means there is no neighbour.
		/// </summary>
		public class SlotNavigationNode {
			public readonly int Slot;
			public int Up = -1;
			public int Down = -1;
			public int Left = -1;
			public int Right = -1;
            public SlotNavigationNode(int slot) {
				Slot = slot;
			}
		}

		private void CreateNavigationGraph() {
			_navigationGraph = new SlotNavigationNode[_achievementConfigsBySlot.Length];
			// horizontalLists is keyed by column X and holds (Y, slot) pairs that give Up and Down
			// links. verticalLists is keyed by row Y and holds (X, slot) pairs that give Left and
			// Right links.
			var horizontalLists = new Int32Map<List<KeyValuePair<int, int>>>();
			var verticalLists = new Int32Map<List<KeyValuePair<int, int>>>();

			//Sort position into ordered horizontal and vertical lines, which naturally follow the order of achievements in the grid
			for (var i = 0; i < _achievementConfigsBySlot.Length; i++) {
				_navigationGraph[i] = new SlotNavigationNode(i);
				var config = _achievementConfigsBySlot[i];

				List<KeyValuePair<int, int>> horizontalList;
				if(!horizontalLists.TryGetValue(config.SlotPosition.X, out horizontalList))
					horizontalLists.Add(config.SlotPosition.X, horizontalList = new List<KeyValuePair<int, int>>());
				horizontalList.Add(new KeyValuePair<int, int>(config.SlotPosition.Y, config.AchievementSlot));

				List<KeyValuePair<int, int>> verticalList;
				if (!verticalLists.TryGetValue(config.SlotPosition.Y, out verticalList))
					verticalLists.Add(config.SlotPosition.Y, verticalList = new List<KeyValuePair<int, int>>());

				verticalList.Add(new KeyValuePair<int, int>(config.SlotPosition.X, config.AchievementSlot));
			}

			//Create navigation graph based on lines created in loop above
			foreach (var linePair in horizontalLists) {
				// After sorting, each slot links to its nearest neighbours in the line. Example:
				// slot 0 at (0,0) and slot 1 at (0,2) give slot 0 Down 1 and slot 1 Up 0. A slot 2
				// at (3,0) in row 0 then gets Left 0, and slot 0 gets Right 2.
				linePair.Value.Sort((x, y) => x.Key.CompareTo(y.Key));
				for (var i = 0; i < linePair.Value.Count; i++) {
					if (i > 0)
						_navigationGraph[linePair.Value[i].Value].Up = linePair.Value[i - 1].Value;
					if (i < linePair.Value.Count - 1)
						_navigationGraph[linePair.Value[i].Value].Down = linePair.Value[i + 1].Value;
				}
			}

			foreach (var linePair in verticalLists) {
				linePair.Value.Sort((x, y) => x.Key.CompareTo(y.Key));
				for (var i = 0; i < linePair.Value.Count; i++) {
					if (i > 0)
						_navigationGraph[linePair.Value[i].Value].Left = linePair.Value[i - 1].Value;
					if (i < linePair.Value.Count - 1)
						_navigationGraph[linePair.Value[i].Value].Right = linePair.Value[i + 1].Value;
				}
			}

			//traverse the graph and check that all achievements are reachable by navigating from the starting achievement (at slot 0)
			var visited = new HashSet<int>();
			var stack = new Stack<SlotNavigationNode>();

			// Slot 0 must exist, so at least one public achievement is required.
			stack.Push(_navigationGraph[0]);

			while (stack.Count > 0) {
				var nav = stack.Pop();

				if (nav.Up >= 0 && !visited.Contains(nav.Up))
					stack.Push(_navigationGraph[nav.Up]);
				if (nav.Down >= 0 && !visited.Contains(nav.Down))
					stack.Push(_navigationGraph[nav.Down]);
				if (nav.Left >= 0 && !visited.Contains(nav.Left))
					stack.Push(_navigationGraph[nav.Left]);
				if (nav.Right >= 0 && !visited.Contains(nav.Right))
					stack.Push(_navigationGraph[nav.Right]);

				visited.Add(nav.Slot);
			}

			// Any slot not reached from slot 0 through the links aborts loading.
			for (var i = 0; i < _navigationGraph.Length; i++)
				if (!visited.Contains(i)) throw new Exception("Achievement " + _achievementConfigsBySlot[i].Code + " is not aligned vertically or horizontally with any other achievements and thus is unreachable by controller!");
		}

		public AchievementConfiguration GetAchievementConfigurationBySlot(int slot) {
			// A slot at or past the end of the array gives null.
			if (slot >= _achievementConfigsBySlot.Length) return null;
			return _achievementConfigsBySlot[slot];
		}

        public void StoreAchievementSlotData(Blob blob) {

            // ReSharper disable TooWideLocalVariableScope
            var positions = blob.FetchBlob("positions");
            var connections = blob.FetchBlob("connections");
            var directions = blob.FetchBlob("directions");

            // These track the running minimum and maximum of slot positions across all slots.
            var maxX = int.MinValue;
            var maxY = int.MinValue;

            var lowestX = int.MaxValue;
            var lowestY = int.MaxValue;

            Blob navigationBlob;
            // ReSharper restore TooWideLocalVariableScope

            for (var i = 0; i < _achievementConfigsBySlot.Length; i++) {

                var position = positions.FetchBlob(IntegerStrings.ToString(i));

                var pos = _achievementConfigsBySlot[i].SlotPosition;

                if (pos.X > maxX) maxX = pos.X;
                if (pos.X < lowestX) lowestX = pos.X;

                if (pos.Y > maxY) maxY = pos.Y;
                if (pos.Y < lowestY) lowestY = pos.Y;

                position.SetVector2I(pos);

                var connectionList = new List<string>();

                // Connections list the requirement's slot first, followed by the slots this
                // achievement unlocks.
                if (_achievementConfigsBySlot[i].Requirement != null) {
                    connectionList.Add(IntegerStrings.ToString(_achievementConfigsBySlot[i].Requirement.AchievementSlot));
                }

                if (_achievementConfigsBySlot[i].Unlocks.Count > 0) {
                    foreach (var unlock in _achievementConfigsBySlot[i].Unlocks) {
                        connectionList.Add(IntegerStrings.ToString(unlock.AchievementSlot));
                    }
                }

                connections.AppendStringList(IntegerStrings.ToString(i), connectionList);

                // These are rewritten on every iteration with the running bounds, so after the
                // loop they cover all slots. For X positions from 2 to 7, leftOffset is 2 and
                // bodyWidth is 5.
                blob.SetLong("leftOffset", lowestX);
                blob.SetLong("topOffset", lowestY);

                blob.SetLong("bodyWidth", maxX - lowestX);
                blob.SetLong("bodyHeight", maxY - lowestY);

                navigationBlob = directions.FetchBlob(IntegerStrings.ToString(i));

                // -1 is written wherever a direction has no neighbour.
                navigationBlob.SetLong("up", _navigationGraph[i].Up);
                navigationBlob.SetLong("down", _navigationGraph[i].Down);
                navigationBlob.SetLong("left", _navigationGraph[i].Left);
                navigationBlob.SetLong("right", _navigationGraph[i].Right);
            }
        }

		public void Dispose() {
			Clear();
		}
	}
}
