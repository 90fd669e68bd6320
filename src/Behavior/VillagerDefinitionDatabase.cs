/*
 * Parses every ".villagernpc" asset into a VillagerDefinition on the game worker, then registers
 * the results by code on the calling thread. While registering, it also sorts definitions into
 * SpecialSpawns, for those with a RestrictedSpawnComponent, and StaticSpawns, for those flagged
 * static. Lookup methods then answer queries by code, list the random visitors, and pick a postman
 * whose global gate is satisfied by the village. Deinitialize disposes every definition and clears
 * all three collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Behavior
{
	public class VillagerDefinitionDatabase
	{
		public List<VillagerDefinition> SpecialSpawns { get; private set; }
		public List<VillagerDefinition> StaticSpawns { get; private set; }

		private readonly Dictionary<string, VillagerDefinition> _defs = new Dictionary<string, VillagerDefinition>();

		public VillagerDefinitionDatabase()
		{
			SpecialSpawns = new List<VillagerDefinition>();
			StaticSpawns = new List<VillagerDefinition>();
		}

		/// <summary>
		/// Parsing runs in parallel, but _defs and the spawn lists are filled only in the second
		/// loop, in the order the futures were created. Validation runs when revalidate is true or
		/// a debugger is attached.
		/// </summary>
		public void Initialize(bool revalidate)
		{
			IEnumerable<string> files = GameContext.AssetBundleManager.FindByExtension(".villagernpc");

			var futures = new List<Future<VillagerDefinition>>();

			foreach (string file in files)
			{
				// Gives each closure its own copy of the path, so every job reads its own file.
				var fileCapture = file;
				futures.Add(GameContext.Worker.Execute(() =>
					{
					try
					{
						var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
						var def = new VillagerDefinition(blob);
						Blob.Deallocate(ref blob);

						if (revalidate || System.Diagnostics.Debugger.IsAttached)
						{
							def.Validate();
						}
						return def;
					}
					catch (Exception e)
					{
						// Wraps any parse or validation failure with the file path, so the failing
						// asset can be identified.
						throw new ContentBuildException("Exception while reading villager npc file: ", fileCapture, e);
					}
				}));
			}

			foreach (var future in futures)
			{
				GameContext.Worker.PumpWhileWaiting(future);
				var def = future.Result();
				var defCode = def.Code;
				// A duplicate code throws, and definitions registered before it remain in _defs.
				if (_defs.ContainsKey(defCode))
					throw new Exception("A villager def with code: '" + defCode + "' has already been registered");
				_defs.Add(defCode, def);
				// A definition can land in both SpecialSpawns and StaticSpawns.
				if (def.Components.Contains<RestrictedSpawnComponent>()) {
					SpecialSpawns.Add(def);
				}
				if (def.StaticVillager)
				{
					StaticSpawns.Add(def);
				}
			}
		}

		public void Deinitialize()
		{
			foreach (var def in _defs)
			{
				def.Value.Dispose();
			}
			_defs.Clear();
			SpecialSpawns.Clear();
			StaticSpawns.Clear();
		}

		public VillagerDefinition Get(string code)
		{
			VillagerDefinition villager;
			// The null check is needed because Dictionary.TryGetValue throws on a null key.
			// Unknown codes throw instead of returning null.
			if(code == null || !_defs.TryGetValue(code, out villager))
				throw new Exception("Unknown Villager Definition: " + code);
			return villager;
		}

		public bool TryGet(string code, out VillagerDefinition villager)
		{
			villager = null;
			VillagerDefinition result;
			if(code == null || !_defs.TryGetValue(code, out result))
				return false;

			villager = result;
			return true;
		}

		/// <summary>
		/// Builds a new list on each call that holds definitions with a RandomVisitComponent that
		/// can visit randomly and are not postmen. The list may be empty.
		/// </summary>
		public Lyst<VillagerDefinition> RandomVisitors()
		{
			Lyst<VillagerDefinition> visitors = new Lyst<VillagerDefinition>();
			foreach (var def in _defs)
			{
				var randomVisit = def.Value.Components.GetOrDefault<RandomVisitComponent>();
				if (randomVisit == null)
				{
					continue;
				}

				if (!randomVisit.CanVisitRandom || randomVisit.Postman)
				{
					continue;
				}

				visitors.Add(def.Value);
			}

			return visitors;
		}

		public VillagerDefinition GetRandomPostmen()
		{
			Lyst<VillagerDefinition> validPostmen = new Lyst<VillagerDefinition>();
			foreach (var def in _defs)
			{
				var randomVisit = def.Value.Components.GetOrDefault<RandomVisitComponent>();
				if (randomVisit == null)
				{
					continue;
				}

				if (!randomVisit.Postman)
				{
					continue;
				}

				bool globalValue;
				//See if this postman has a global gate, and check if it's met.
				if (randomVisit.RequiresGlobal.IsNullOrEmpty() ||
				    (ServerContext.VillageDirector.Village.Globals.TryGetValue(randomVisit.RequiresGlobal, out globalValue)
				    && globalValue))
				{
					validPostmen.Add(def.Value);
				}
			}
			
			return GameContext.RandomSource.Pick(validPostmen);
		}
	}
}
