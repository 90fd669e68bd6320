/*
 * Implements a plant-picking action. Subclasses supply only the animation group and kind code.
 * Start checks that the tile anchor being looked at can be picked, stores its location in the
 * "harvestLocation" cookie and plays the start animation. When that animation finishes, Harvest
 * re-reads the cookie and validates the dirt logic, the plant tile above it and its plant
 * configuration. It then harvests into a drop list and spawns each stack with positional jitter
 * and luck adjustments. Any failed check plays the recovery animation instead. Recovery leads to
 * End, and EndUpdate lets the player chain another pick during the end animation.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates;

namespace Dornenor.EntityActions
{
	public sealed class HarvestPullableEntityAction : HarvestPlantActionBase
	{
		public override string AnimationGroup()
		{
			return "dornenor.emote.PickFlower";
		}

		public override string KindCode()
		{
			return "dornenor.entityAction.HarvestPullable";
		}
	}

	public abstract class HarvestPlantActionBase : EntityActionDriver
	{
		public abstract string KindCode();
		public abstract string AnimationGroup();

		public HarvestPlantActionBase()
		{
			// End is registered with EndUpdate, so input is polled during the end animation to
			// allow an immediate repeat.
			RegisterState("End", End, true, EndUpdate);
			RegisterState("Recovery", Recovery, false);
			RegisterState("Harvest", Harvest, false);
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I location;
			if (ScanForHarvestable(entity, facade, out location))
			{
				// The location is stored because Harvest runs only after the start animation ends.
				// Without the cookie, Harvest would have to re-scan the target.
				entity.Logic.ActionFacade.SetActionCookieVec3I("harvestLocation", location);
				RunAnimation(entity, AnimationGroup() + ".start", "Harvest");
			}
            else entity.Logic.ActionFacade.NoNextAction();
		}

		private static bool ScanForHarvestable(Entity entity, EntityUniverseFacade facade, out Vector3I location)
		{
            return entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location) &&  
				GameContext.FarmingDatabase.CanBePicked(entity, facade, location, ChunkFetchKind.PlayerAction);
		}

		private void Harvest(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I location;
			if (!entity.Logic.ActionFacade.GetActionCookieVec3I("harvestLocation", out location))
			{
				RunAnimation(entity, AnimationGroup() + ".recovery", "Recovery");
				return;
			}
			var dirtLogic = facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as IDirtLogic;
			if (dirtLogic == null)
			{
				RunAnimation(entity, AnimationGroup() + ".recovery", "Recovery");
				return;
			}
			var drops = new List<ItemStack>();

			// The plant tile sits one above the dirt anchor that was scanned.
			var tileLocation = location + Vector3I.Up;

			Tile tile;
			if (!facade.ReadTile(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
			{
				RunAnimation(entity, AnimationGroup() + ".recovery", "Recovery");
				return;
			}
			PlantConfiguration plantConfiguration;
			if (!GameContext.PlantDatabase.TryGetByTile(tile, out plantConfiguration))
			{
				RunAnimation(entity, AnimationGroup() + ".recovery", "Recovery");
				return;
			}
			Vector3F tileOffset;
			facade.TileOffset(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileOffset);
			
			// HarvestPlant fills drops. If it fails, nothing is spawned and no sound plays.
			if (!dirtLogic.HarvestPlant(entity, facade, 0, drops, ChunkFetchKind.PlayerAction))
			{
				RunAnimation(entity, AnimationGroup() + ".recovery", "Recovery");
				return;
			}

			if (!tile.Configuration.PullSoundGroup.IsNullOrEmpty())
			{
				BaseEffects.PlaySound(entity, tile.Configuration.PullSoundGroup);
			}

			var rand = GameContext.RandomSource;
			var center = tileLocation.ToTileCenterVector3D() + tileOffset.ToVector3D();
			var jitter = Vector3D.Zero;
			var dropOffset = plantConfiguration.PickDropOffset(tile);
			var isLucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Lucky);
			var isUnlucky = entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Unlucky);
			foreach (var stack in drops)
			{
				// Each axis independently takes the plus or minus drop offset. For example, an
				// offset of (0.2, 0, 0.2) puts a stack at one of four diagonal points around the
				// centre.
				jitter.X = rand.NextBool() ? -dropOffset.X : dropOffset.X;
				jitter.Y = rand.NextBool() ? -dropOffset.Y : dropOffset.Y;
				jitter.Z = rand.NextBool() ? -dropOffset.Z : dropOffset.Z;
				var amount = 0;
				// With both Lucky and Unlucky, each stack has half the usual chance of +1 and
				// never loses one. For example, a chance constant of 20 gives a 10% chance of +1.
				if (isLucky && isUnlucky)
				{
					if (GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent/2) amount++;
				}
				else
				{
					if (isLucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent)
					{
						amount++;
					}
					else if (isUnlucky && GameContext.RandomSource.Next(100) < Constants.LuckyUnluckyDropChancePercent)
					{
						amount--;
					}
				}
				// Each stack's count is shifted by at most one from what HarvestPlant produced.
				var amendedStack = new ItemStack(stack.Item, stack.Count + amount);
				ItemEntityBuilder.SpawnDroppedItem(entity, facade, amendedStack, center + jitter, -Vector3D.UnitY, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
			}
			// The centre is lowered half a tile for particles only, after every drop has spawned.
			center.Y = center.Y - 0.5;
			var particles = plantConfiguration.PickParticles(tile);
			if (!string.IsNullOrEmpty(particles))
				BaseEffects.EmitParticles(entity, center + plantConfiguration.PickOffset(tile), particles);
			RunAnimation(entity, AnimationGroup() + ".recovery.success", "Recovery");
		}

		public void Recovery(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, AnimationGroup() + ".end", "End");
		}

		private void EndUpdate(Entity entity, EntityUniverseFacade facade)
		{
			// A repeat needs Alt held and Main not held. Start then re-scans, so it may end at
			// once if nothing is pickable.
			if (!entity.Controller.ControlState(ControlAxis.Alt).Down) return;
			if (!entity.Controller.ControlState(ControlAxis.Main).Down) Start(entity, facade);
		}

		private void End(Entity entity, EntityUniverseFacade facade)
		{
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
