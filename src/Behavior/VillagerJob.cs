/*
 * Describes a villager job loaded from a blob: workplace, dialogue pools, working hours, weighted
 * job items and workplace tools, a main tool, and optional weighted scripts. The random pickers
 * draw a weighted entry up to five times and reject entries whose global gate disagrees with the
 * village globals. If all five draws are rejected, they return an empty result. Dispose
 * deallocates the item blobs cloned during loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Utilities;

namespace Dornenor.Behavior
{
	public class VillagerJob
	{
		public string Code { get; private set; }
		public string WorkPlace { get; private set; }
		public string[] WorkPlaceMissingPools { get; private set; }
		public string PrimaryDialogue { get; private set; }
		public string[] DialoguePools { get; private set; }
		public int StartingTime { get; private set; }
		public int EndingTime { get; private set; }
		public List<WeightedEntry<VillagerJobItem>> JobItems { get; private set; }
		public List<WeightedEntry<VillagerJobWorkPlaceTool>> WorkPlaceTools { get; private set; }
		public string MainTool { get; private set; }
		public bool WorkOvernight { get; private set; }
		public bool RequiresWorkPlaceExisted { get; private set; }
		
		/// <summary>
		/// Weight and factory pairs sorted by ascending weight. The field is null when the key is
		/// absent or ScriptDatabase is null.
		/// </summary>
		private KeyValuePair<double, Func<IScript>>[] _weightedScripts;


		public VillagerJob(Blob config)
		{
			Code = config.GetString("code");
			WorkPlace = config.GetString("workPlace", "");
			// Absent keys give null rather than an empty array, and the same holds for
			// DialoguePools, JobItems and WorkPlaceTools.
			WorkPlaceMissingPools = config.Contains("workPlaceMissingPools") ? 
			    config.FetchList("workPlaceMissingPools").Select(x => x.GetString()).ToArray() : null;
			PrimaryDialogue = config.GetString("primaryDialogue", "");
			DialoguePools = config.Contains("dialoguePools") ? 
			    config.FetchList("dialoguePools").Select(x => x.GetString()).ToArray(): null;
			// Neither time has a fallback value in the GetLong call.
			StartingTime = (int)config.GetLong("startingTime");
			EndingTime = (int)config.GetLong("endingTime");
			if (config.Contains("jobItems"))
			{
				JobItems = new List<WeightedEntry<VillagerJobItem>>();
				var blobs = config.GetList("jobItems");
				foreach (var b in blobs)
				{
					// Entries that are not blobs are skipped silently here, whereas workPlaceTools
					// throws on them.
					if (b.Kind == BlobEntryKind.Blob)
					{
						var blob = b.Blob();
						var item = new VillagerJobItem();
						item.Load(blob);
						JobItems.Add(new WeightedEntry<VillagerJobItem>(item, item.Weight));
					}
				}
			}
			if (config.Contains("workPlaceTools"))
			{
				WorkPlaceTools = new List<WeightedEntry<VillagerJobWorkPlaceTool>>();
				var blobs = config.GetList("workPlaceTools");
				foreach (var b in blobs)
				{
					if (b.Kind == BlobEntryKind.Blob)
					{
						var blob = b.Blob();
						var item = new VillagerJobWorkPlaceTool();
						item.Load(blob);
						WorkPlaceTools.Add(new WeightedEntry<VillagerJobWorkPlaceTool>(item, item.Weight));
					}
					else if(b.Kind == BlobEntryKind.String)
					{
						var item = new VillagerJobWorkPlaceTool();
						item.TileCode = b.GetString();
						WorkPlaceTools.Add(new WeightedEntry<VillagerJobWorkPlaceTool>(item, 1));
					}
					else
						throw new Exception("Wrong type in workPlaceTools List. All entries must be strings or blobs.");
				}
			}
			// Without mainWorkplaceTool, the first listed tool is used. For example,
			// workPlaceTools ["anvil", {...}] gives MainTool "anvil", and with no tools MainTool
			// stays null.
			MainTool = config.GetString("mainWorkplaceTool", null);
			if (MainTool == null && WorkPlaceTools != null && WorkPlaceTools.Count > 0)
				MainTool = WorkPlaceTools[0].Value.TileCode;
			WorkOvernight = config.GetBool("workOvernight", false);
			RequiresWorkPlaceExisted = config.GetBool("requiresWorkPlaceExisted", false);
			if(ServerContext.ScriptDatabase != null)
			{
				_weightedScripts = config.Contains("weightedScripts") ? 
                    config.FetchList("weightedScripts").Select(x =>
                    {
                        var blob = x.Blob();
                        // The script is resolved once at load time, and the factory returns that
                        // same instance on every call.
                        var script = ServerContext.ScriptDatabase.Get(blob.GetString("script"));
                        var weight = blob.GetDouble("weight");
                        return new KeyValuePair<double, Func<IScript>>(weight, () => script);
                    }).Sorted(delegate(KeyValuePair<double, Func<IScript>> x, KeyValuePair<double, Func<IScript>> y)
                    {
                        return x.Key.CompareTo(y.Key);
                    }).ToArray()
                    : null;
			}
		}

		public void Dispose()
		{
			if (JobItems != null)
			{
				foreach (var item in JobItems)
				{
					var weightedItem = item;
					// Releases the blob that VillagerJobItem.Load cloned for each job item.
					Blob.Deallocate(ref weightedItem.Value.ItemBlob);
				}
			}
		}

		/// <summary>
		/// For example, take an item gated on "x" with GlobalValue true. If the village has no "x",
		/// the global counts as false, so the draw is rejected and retried. Five rejections return
		/// NullItem even if another entry would have passed.
		/// </summary>
		public Item GetRandomJobitem(Village village)
		{
			if(JobItems == null || JobItems.Count <= 0)
				return Item.NullItem;
			for(int i = 0; i < 5; i++)
			{
				var jobItem = PickerHelper.PickRandomBiased(JobItems, GameContext.RandomSource);
				if (!jobItem.GlobalGate.IsNullOrEmpty())
				{
					bool currentValue;
					if (village.Globals.TryGetValue(jobItem.GlobalGate, out currentValue)){
						//Check that the global matches
						if (currentValue != jobItem.GlobalValue)
							continue;
					}else{//If the global isn't in there, then we'll consider it as false.
						if (jobItem.GlobalValue)
							continue;
					}
				}
				// Spawns a new item from the stored blob on every call.
				return GameContext.ItemDatabase.SpawnItem(jobItem.ItemBlob, null);
			}
			return Item.NullItem;
		}

		public IScript PickWeightedScript()
		{
			// Returns null when no weighted scripts were configured or none could be resolved at
			// load.
			if (_weightedScripts == null || _weightedScripts.Length == 0)
				return null;
			return GameContext.RandomSource.WeighedChoice(_weightedScripts);
		}

		/// <summary>
		/// Uses the same five-draw gate logic as GetRandomJobitem, but returns the tile code, or
		/// null.
		/// </summary>
		public string PickRandomWorkPlaceTool(Village village)
		{
			if(WorkPlaceTools == null || WorkPlaceTools.Count == 0)
				return null;
			for(int i = 0; i < 5; i++)
			{
				var jobItem = PickerHelper.PickRandomBiased(WorkPlaceTools, GameContext.RandomSource);
				if (!jobItem.GlobalGate.IsNullOrEmpty())
				{
					bool currentValue;
					if (village.Globals.TryGetValue(jobItem.GlobalGate, out currentValue)){
						//Check that the global matches
						if (currentValue != jobItem.GlobalValue)
							continue;
					}else{//If the global isn't in there, then we'll consider it as false.
						if (jobItem.GlobalValue)
							continue;
					}
				}
				return jobItem.TileCode;
			}
			return null;
		}
	}
}
