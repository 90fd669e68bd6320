/*
 * Implements a broom item that pushes loose item entities and sweeps tiles. Pressing the main
 * control queues a sweep action, and Sweep then picks a search origin: first the looked-at item
 * entity, otherwise the looked-at tile, which it also sweeps if the tile has a SweepableComponent.
 * Every item entity within the broom's radius of that origin is then launched along the holder's
 * heading with random spread. SweepMultiEntity handles compound tiles, whose tile-state logic
 * decides whether a sweep succeeds and otherwise plays a break effect. SweepTile spawns a
 * destruction entity in sweep mode, which queues the tile for deferred removal and pickup.
 */
using System;
using Dornenor.EntityActions;
using Plukit.Base;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Collections;
using Dornenor.Tiles;
using Dornenor.Destruction;
using Dornenor.Core;
using Dornenor.Client;
using Dornenor.Entities;
using Dornenor.Effects;
using Dornenor.TileStates;
using Dornenor;

namespace Dornenor.Items {
	internal class BroomTool : Item {
		private readonly BroomToolBuilder _builder;

		public BroomTool(BroomToolBuilder builder) : base(builder.Kind()) {
			_builder = builder;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
		}

		/// <summary>
		/// Copies only the configuration from the other broom, and the builder is kept. The cast
		/// throws if item is not a BroomTool.
		/// </summary>
		protected override void AssignFrom(Item item) {
			var cast = (BroomTool)item;
			Configuration = cast.Configuration;
		}

		/// <summary>
		/// Only the main control does anything here; the alt control is ignored.
		/// </summary>
		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down)
				entity.Logic.ActionFacade.NextAction(SweepItemEntityAction.KindCode());
		}

		/// <summary>
		/// The comparison is strict, so a point exactly at UseableRange() counts as out of reach.
		/// </summary>
		private bool IsWithinDistance(Entity entity, Vector3D location) {
			var delta = entity.Physics.Position - location;
			var distance = delta.Length();
			return distance < UseableRange();
		}

		public void Sweep(Entity entity, EntityUniverseFacade facade) {
			// Without a BroomComponent the broom has no sweep radius or push velocity, so it does
			// nothing.
			var broomComponent = Configuration.Components.GetOrDefault<BroomComponent>();
			if (broomComponent == null)
				return;

			Vector3D searchOrigin;

			// First, check if there's something to sweep in the looked-at entity
			EntityId sweepEntityId;
			// A looked-at entity takes priority over tiles. If it cannot be fetched or is not an
			// item entity, the sweep ends here and does not fall back to the tile.
			if (entity.Logic.ItemFacade.LookingAtEntity(out sweepEntityId)) {
				Entity sweepEntity;
				if (!facade.TryGetEntity(sweepEntityId, out sweepEntity))
					return;
				var _ = sweepEntity.ItemEntityLogic;
				if (_ == null)
					return;
				searchOrigin = sweepEntity.Physics.Position;
			} else {
				// If that doesn't work, hit a tile
				Vector3I rayBlock;
				Vector3I rayNormal;
				if (!entity.Logic.ItemFacade.LookingAtTile(out rayBlock, out rayNormal))
					return;

				Tile targetTile;
				if (!facade.ReadTile(
					rayBlock,
					TileAccessFlags.None,
					ChunkFetchKind.PlayerAction,
					EntityId.NullEntityId,
					out targetTile))
					return;

				var sweepable = facade.ResolveTileComponent<SweepableComponent>(targetTile);
				if (sweepable != null)
					SweepTile(
						entity,
						facade,
						rayBlock,
						targetTile,
						Configuration.HitSound
						);

				// The search origin is raised 0.5 on Y above the tile centre, so that items
				// resting on top of the tile fall within the radius.
				searchOrigin = rayBlock.ToTileCenterVector3D() + new Vector3D(0, 0.5, 0);
			}

			// Check if we're actually close enough
			if (!IsWithinDistance(entity, searchOrigin))
				return;

			// The list comes from a shared pool, and the finally block clears it and returns it to
			// the pool.
			var targets = Allocator.EntityLystAllocator.Allocate();

			try {
				facade.FindAllEntitiesInRange(
					targets,
					searchOrigin,
					broomComponent.SweepRadius, (e) => {
						var cast = e.ItemEntityLogic;
						return cast != null;
					});

				if (targets.Count <= 0) {
					Allocator.EntityLystAllocator.Release(ref targets);
					return;
				}

				// Determine direction; heading plus a random spread
				var upDirection = entity.Logic.Heading().ToVector();
				var rand = GameContext.RandomSource;
				foreach (var target in targets) {
					var headingAndSpread = upDirection;
					// Adds a random vector, scaled by SpawnItemHeadingSpread, to the holder's
					// heading so that swept items fan out.
					headingAndSpread += rand.NextVector3D() * Constants.SpawnItemHeadingSpread;
					headingAndSpread.Normalized();

					// Speed is PushVelocity plus a random fraction of SpawnItemVelocitySpread. For
					// example, with a push of 4, a spread of 2 and a draw of 0.25, the speed is 4
					// + 0.5 = 4.5.
					var headingAndSpreadAndVelocity = headingAndSpread * (broomComponent.PushVelocity + rand.NextDouble() * Constants.SpawnItemVelocitySpread);

					// The holder's own velocity is added only when neither the main nor the alt
					// control is held down.
					if (!entity.Controller.ControlState(ControlAxis.Main).Down && !entity.Controller.ControlState(ControlAxis.Alt).Down)
						headingAndSpreadAndVelocity += entity.Physics.Velocity;

					// Restarts the target's physics at its current position, with the computed
					// velocity.
					target.Physics.Construct(target.Physics.Position, headingAndSpreadAndVelocity);
					// Registers the sweepBall achievement for each swept stack whose item lists
					// the "ball" category, but only when the holder tracks achievements.
					if (entity.Achievements != null && !target.ItemEntityLogic.Stack.IsNull() && target.ItemEntityLogic.Stack.Item.GetCategories().Contains("ball")) {
						entity.Achievements.RegisterMiscAchievement("sweepBall");
					}
				}
			} finally {
				if (targets != null) {
					targets.Clear();
					Allocator.EntityLystAllocator.Release(ref targets);
				}
			}
		}

		/// <summary>
		/// FindReadCompoundTileCore overwrites rayBlock with the compound tile's core location.
		/// Every later lookup and the sweep therefore target the core, not the block the ray hit.
		/// </summary>
		public void SweepMultiEntity(Entity entity, EntityUniverseFacade facade) {
			Vector3I rayBlock;
			Vector3I rayNormal;

			if (!entity.Logic.ItemFacade.LookingAtTile(out rayBlock, out rayNormal))
				return;

			Tile compoundTile;

			if (!facade.FindReadCompoundTileCore(
 				rayBlock,
 				TileAccessFlags.None,
 				ChunkFetchKind.PlayerAction,
 				EntityId.NullEntityId,
 				out rayBlock,
 				out compoundTile))
 				return;

			var sweepable = facade.ResolveTileComponent<MultiSweepableComponent>(compoundTile);

			if (sweepable != null) {
				// The hard cast throws if the tile-state logic is of another type. A null result
				// means no sweep and no effect.
				var render = (MultiSweepableTileStateEntityLogic)facade.FetchTileStateEntityLogic(
					rayBlock,
					TileAccessFlags.None,
					ChunkFetchKind.PlayerAction,
					EntityId.NullEntityId);

				if (render != null) {
					// The tile-state logic reports through success whether it was swept. On
					// failure, a break effect is played instead, using the tile's damage sound
					// group and the colour of its SouthIsMoreY face.
					render.Sweep(out var success);
					if(success)
						SweepTile(
							entity,
							facade,
							rayBlock,
							compoundTile,
							Configuration.HitSound
						);
					else{
						var particleOffset = BaseEffects.FetchTileObjectParticleOffset(compoundTile, rayBlock);
						var faceColor = compoundTile.Configuration.FaceColor[(int)Axis.SouthIsMoreY];

						BaseEffects.BreakTileEffect(
							render.Entity,
							compoundTile.Configuration.DamageSoundGroup,
							BaseEffects.BreakParticleCode,
							particleOffset,
							faceColor
						);
					}
				}
			}
		}

		/// <summary>
		/// Spawns a destruction entity at the location, sets it to sweep mode and asks it to
		/// attempt pickup, then queues the tile for deferred destruction on the holder's current
		/// step.
		/// </summary>
		private static void SweepTile(Entity entity, EntityUniverseFacade facade, Vector3I location, Tile tile, string hitSound) {
			var destructionLogic = DestructionEntityBuilder.Spawn(entity, location, facade, hitSound);

			destructionLogic.SetSweepMode();
			destructionLogic.AttemptPickup();
			destructionLogic.EnqueueDeferredDestructionQueue(entity.Step, location, tile);
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer.ReadyRenderer(this);
		}

		/// <summary>
		/// The previews are cleared first, so every false return leaves them empty. Only a tile
		/// with a SweepableComponent is previewed.
		/// </summary>
		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
			previews.Clear();

			Vector3I rayBlock;
			Vector3I rayNormal;

			if (!avatar.LookingAtTile(out rayBlock, out rayNormal))
				return false;

			Tile targetTile;
			if (!universe.ReadTile(
				rayBlock,
				TileAccessFlags.None,
				ChunkFetchKind.PlayerAction,
				EntityId.NullEntityId,
				out targetTile))
				return false;

			var sweepable = universe.ResolveTileComponent<SweepableComponent>(targetTile);
			if (sweepable == null)
				return false;

			previews.Add(rayBlock, targetTile);
			return true;
		}

		/// <summary>
		/// Any broom with the same item code counts as the same item; no per-instance state is
		/// compared.
		/// </summary>
		public override bool Same(Item item) {
			return item is BroomTool && item.GetItemCode() == GetItemCode();
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return components.Contains<SweepableComponent>();
		}

		/// <summary>
		/// Both overloads ignore the target and always return the configured InteractVerb.
		/// </summary>
		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
			verb = Configuration.InteractVerb;
			return true;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb) {
			verb = Configuration.InteractVerb;
			return true;
		}
	}
}
