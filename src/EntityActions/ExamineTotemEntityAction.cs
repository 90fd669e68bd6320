/*
 * Shows a totem's build requirements while the player examines it. Start triggers the requirements
 * effect, records the totem's core location and the current step as cookies, and plays the open
 * animation into Begin and then into the looping Idle state. IdleLoop refreshes the requirement
 * display at most once per second. It does so by looking up the totem through the village director
 * and passing its tier, missing needs and configuration flags to ShowTotemRequirements. When the
 * "totemDone" cookie is true, the close animation leads to End, whose OnCancel clears that cookie.
 */
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Totems;

namespace Dornenor.EntityActions
{
	internal sealed class ExamineTotemEntityAction : EntityActionDriver
	{
		public ExamineTotemEntityAction()
		{
			RegisterState("Begin", Begin);
			RegisterState("Idle", Idle, true, IdleLoop);
			RegisterState("End", End);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.ExamineTotem";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			// The effect is triggered before any lookup, so it fires even if the player is not
			// looking at a totem.
			entity.Effects.Trigger(ShowTotemRequirementsEffectBuilder.BuildTrigger());
			Vector3I normal;
			Vector3I location;
			if (entity.Logic.ItemFacade.LookingAtTile(out location, out normal))
			{
				Vector3I tileCoreLocation;
				if (facade.FindCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileCoreLocation))
				{
					TileStateEntityLogic tileStateEntityLogic;
					// Cookies are written only when tile-state logic exists at the core location;
					// otherwise "lastTotemCheck" keeps any earlier value, and if unset it stays 0,
					// which makes IdleLoop skip every refresh.
					if (facade.TryFetchTileStateEntityLogic(tileCoreLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, entity.Id, out tileStateEntityLogic))
					{
						entity.PlayerEntityLogic.SetActionCookie("totemX", tileCoreLocation.X);
						entity.PlayerEntityLogic.SetActionCookie("totemY", tileCoreLocation.Y);
						entity.PlayerEntityLogic.SetActionCookie("totemZ", tileCoreLocation.Z);
						entity.PlayerEntityLogic.SetActionCookie("lastTotemCheck", entity.Step.Step);
					}
				}
			}
			RunAnimation(entity, "dornenor.emote.Wardrobe.open", "Begin");
		}

		public void Begin(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
		}

		public void Idle(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
		}

		private void IdleLoop(Entity entity, EntityUniverseFacade facade)
		{
			PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
			// Closing takes priority over refreshing, so once the flag is true no further
			// requirement updates are sent.
			if (playerEntityLogic.GetActionCookie("totemDone", false))
			{
				RunAnimation(entity, "dornenor.emote.Wardrobe.close", "End");
				return;
			}
			long lastTotemCheck = playerEntityLogic.GetActionCookie("lastTotemCheck", 0L);
			// The code returns unless lastTotemCheck is nonzero and the current step is past
			// lastTotemCheck plus one second. For a check at step 1000, only steps after
			// 1000+TimestepsPerSecond pass this test.
			if (lastTotemCheck == 0L || !(entity.Step > new Timestep(lastTotemCheck + Constants.TimestepsPerSecond))) return;
			// The timestamp is reset before any lookup, so each path, including a failed fetch,
			// waits another second before trying again.
			playerEntityLogic.SetActionCookie("lastTotemCheck", entity.Step.Step);
			Vector3I totemLocation = new Vector3I((int)playerEntityLogic.GetActionCookie("totemX", 0L), (int)playerEntityLogic.GetActionCookie("totemY", 0L), (int)playerEntityLogic.GetActionCookie("totemZ", 0L));
			TileStateEntityLogic tileStateEntityLogic;
			if (facade.TryFetchTileStateEntityLogic(totemLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, entity.Id, out tileStateEntityLogic))
			{
				TotemTileStateEntityLogic totemTileStateEntityLogic = tileStateEntityLogic as TotemTileStateEntityLogic;
				// If the tile-state logic at the stored location is not a totem, the display is
				// not updated on this pass.
				if (totemTileStateEntityLogic != null)
				{
					Totem totem;
					// A totem tile that the village does not know as a totem is skipped until the
					// next one-second check.
					if (!ServerContext.VillageDirector.Village.TryGetTotem(totemTileStateEntityLogic.Entity.Id, out totem))
					{
						playerEntityLogic.SetActionCookie("lastTotemCheck", entity.Step.Step);
						return;
					}
					// Both overlap settings from the config are combined into one flag, and
					// readiness is negated, so the display receives "not ready" rather than
					// "ready".
					playerEntityLogic.ShowTotemRequirements(totemTileStateEntityLogic.TotemConfig.Code, totem.GetTier(true), totemTileStateEntityLogic.Entity.Id, totem.RequiredCats, totem.RequiredTiles, totem.GetBuildingRequirements(false), totemTileStateEntityLogic.TotemConfig.RequiresRoof, totem.HasRoof, !totem.Ready(), totemTileStateEntityLogic.TotemConfig.NoOverlap || totemTileStateEntityLogic.TotemConfig.DontOverlapAny, totem.HasCollision, totemTileStateEntityLogic.TotemConfig.AwayFromTown, totem.IsAwayFromTown, totemTileStateEntityLogic.Breakable);
				}
			}
			playerEntityLogic.SetActionCookie("lastTotemCheck", entity.Step.Step);
		}

		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
			// Deleting "totemDone" keeps a later examine from closing right away because of a flag
			// left over from this one.
			playerEntityLogic.DeleteActionCookie("totemDone");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			OnCancel(entity);
		}
	}
}
