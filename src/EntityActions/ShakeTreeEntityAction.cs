/*
 * Shakes the tree standing on the dirt tile the player looks at. The start emote leads to Shake,
 * which harvests the plant through the dirt tile's logic and scatters each resulting item stack
 * around the tree, then plays the end emote into End. Any failed lookup goes straight to the end
 * emote, and End stops further actions.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	public sealed class ShakeTreeEntityAction : EntityActionDriver
	{
		public ShakeTreeEntityAction() {
			this.RegisterState("End", End, true, null);
			this.RegisterState("Shake", this.Shake, true, null);
		}

		public static string KindCode() {
			return "dornenor.entityAction.ShakeTree";
		}

		public override string Kind() {
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade) {
			this.RunAnimation(entity, "dornenor.emote.ShakeTree.start", "Shake");
		}

		private void Shake(Entity entity, EntityUniverseFacade facade) {
			Vector3I lookingAtTileAnchor;
			if(!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out lookingAtTileAnchor)) {
				this.RunAnimation(entity, "dornenor.emote.ShakeTree.end", "End");
				return;
			}

			// The looked-at anchor must be the dirt holding the plant, and the tree is read one
			// tile above it; any other anchor skips to the end emote.
			if(facade.FetchTileStateEntityLogic(lookingAtTileAnchor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) is IDirtLogic dirtLogic) {
				Vector3I treePosition = lookingAtTileAnchor + Vector3I.Up;
				Tile lookingAtTile;
				if(!facade.ReadTile(treePosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookingAtTile)) {
					this.RunAnimation(entity, "dornenor.emote.ShakeTree.end", "End");
					return;
				}

				PlantConfiguration plantConfiguration;
				if(!GameContext.PlantDatabase.TryGetByTile(lookingAtTile, out plantConfiguration)) {
					this.RunAnimation(entity, "dornenor.emote.ShakeTree.end", "End");
					return;
				}

				Vector3F offset;
				facade.TileOffset(treePosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out offset);
				List<ItemStack> itemStacks = new List<ItemStack>();
				// Harvested stacks are collected into the list rather than dropped, so their
				// placement is decided below.
				dirtLogic.HarvestPlant(entity, facade, 0, itemStacks, ChunkFetchKind.PlayerAction);

				DeterministicRandom random = GameContext.RandomSource;
				Vector3D position = treePosition.ToTileCenterVector3D() + offset.ToVector3D();

				Vector3D jitter = Vector3D.Zero;
				Vector3D dropOffset = plantConfiguration.PickDropOffset(lookingAtTile);
				Vector3D jitterOffset = plantConfiguration.PickDropJitterOffset(lookingAtTile);

				// Each axis flips sign independently, so every stack lands at one of up to eight
				// corners of the jitter box around the drop point; an axis with zero jitter stays
				// fixed.
				foreach (ItemStack itemStack in itemStacks) {
					jitter.X = (random.NextBool() ? -jitterOffset.X : jitterOffset.X);
					jitter.Y = (random.NextBool() ? -jitterOffset.Y : jitterOffset.Y);
					jitter.Z = (random.NextBool() ? -jitterOffset.Z : jitterOffset.Z);
					ItemEntityBuilder.SpawnDroppedItem(entity, facade, itemStack, position + dropOffset + jitter, -Vector3D.UnitY, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
				}

				// Lowered only after the drops are placed, so just the particle position moves
				// down half a tile.
				position.Y -= 0.5;
				string particles = plantConfiguration.PickParticles(lookingAtTile);
				if(!string.IsNullOrEmpty(particles)) {
					BaseEffects.EmitParticles(entity, position + plantConfiguration.PickOffset(lookingAtTile), particles);
				}

			}

			this.RunAnimation(entity, "dornenor.emote.ShakeTree.end", "End");
		}

		private static void End(Entity entity, EntityUniverseFacade facade) {
			entity.Logic.ActionFacade.NoNextAction();
		}
	}
}
