/*
 * Parses one achievement definition blob into its icon, grid position, rewards and visibility, and
 * links achievements into a requirement tree. After all public configurations are loaded,
 * InitialiseRequirement resolves the required achievement by code and registers this one in that
 * achievement's Unlocks. GetNextBasedOnPriority then picks from Unlocks using the database's
 * navigation graph. The configuration owns its blob until Dispose deallocates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Voxel;

namespace Dornenor.Achievements {
	public class AchievementConfiguration {
		public Blob Config { get; protected set; }
		public AchievementConfiguration Requirement { get; private set; }
		public string Code { get; protected set; }
		public string Kind { get; protected set; }
		public Drawable Icon { get; protected set; }
		public Item Item { get; protected set; }

		public int AchievementSlot { get; set; }
		public Vector2I SlotPosition { get; protected set; }
		public readonly List<AchievementConfiguration> Unlocks;

		public bool ProgressesWithoutRequirement { get; protected set; }

		public bool StarterAchievement { get; protected set; }

		public ItemStack[] Rewards { get; private set; }
		public bool Public { get; private set; }
		public AchievementConfiguration(Blob config) {

			// A voxel icon takes precedence over itemIcon; a blob with neither is rejected below.
			if (config.Contains("icon")) {

				Icon = VoxelResourceLoader.FetchVoxelDrawableSync(GameContext.Resources, config.GetString("icon")).Scale(0.5f).CompressMatrix();

			} else if (config.Contains("itemIcon")) {

				Item = GameContext.ItemDatabase.SpawnItem(config.GetBlob("itemIcon"), null);

			}

			if (Icon == null && Item == null)
				throw new Exception("Achievement configuration must contain icon or itemIcon fields");

			Kind = "dornenor.achievement";
			Code = config.GetString("code");
			StarterAchievement = config.GetBool("starter", false);
			Config = config;
			Unlocks = new List<AchievementConfiguration>();

			// The slot blob with x and y is required; these grid coordinates drive the navigation
			// graph.
			var slot = config.GetBlob("slot");
			SlotPosition = new Vector2I((int)slot.GetLong("x"), (int)slot.GetLong("y"));
			ProgressesWithoutRequirement = config.GetBool("progressesWithoutRequirement", false);

			Rewards = config.Contains("rewards")
				? config.FetchList("rewards").Select(x => GameContext.ItemDatabase.SpawnItemStack(x.Blob(), null)).ToArray()
				: new ItemStack[0];

			Public = config.GetBool("public", true);
		}

		public void InitialiseRequirement() {
			if (!Config.Contains("requirement")) {
				Requirement = null;
			} else {
				// The lookup needs a blob holding only the code, and this temporary blob is
				// deallocated once the requirement is found. Only public configurations can be
				// found here, and an unknown code fails in the dictionary lookup.
				var blob = BlobAllocator.Blob(true);
				blob.SetString("code", Config.GetString("requirement"));
				Requirement = GameContext.AchievementDatabase.GetAchievementConfiguration(blob);
				Requirement.AddUnlock(this);
				Blob.Deallocate(ref blob);
			}
		}

		public void AddUnlock(AchievementConfiguration unlock) {
			if(Unlocks.Count > 3)
				throw new Exception("Achievement " + this.Code +" cannot unlock more than three achievements.");
			Unlocks.Add(unlock);
		}

		/// <summary>
		/// Returns the unlock that sits in a neighbouring grid slot, trying right, down, up, then
		/// left, and falls back to the first unlock. For example, with node.Right 5 and an unlock
		/// in slot 5, that unlock is returned.
		/// </summary>
		public AchievementConfiguration GetNextBasedOnPriority() {
			if (Unlocks.Count < 1) return null;

			var node = GameContext.AchievementDatabase.GetNavigationNode(AchievementSlot);

			if (node.Right >= 0) {
				var idx = Unlocks.FindIndex(x => x.AchievementSlot == node.Right);
				if (idx >= 0) return Unlocks[idx];
			}
			if (node.Down >= 0) {
				var idx = Unlocks.FindIndex(x => x.AchievementSlot == node.Down);
				if (idx >= 0) return Unlocks[idx];
			}
			if (node.Up >= 0) {
				var idx = Unlocks.FindIndex(x => x.AchievementSlot == node.Up);
				if (idx >= 0) return Unlocks[idx];
			}
			if (node.Left >= 0) {
				var idx = Unlocks.FindIndex(x => x.AchievementSlot == node.Left);
				if (idx >= 0) return Unlocks[idx];
			}

			return Unlocks[0];
		}

		public void Dispose() {
			var blob = Config;
			Blob.Deallocate(ref blob);
			Config = null;
		}
	}
}
