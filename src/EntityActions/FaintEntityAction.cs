/*
 * Runs a faint as a chain of animation states driven by the "isFainted" action cookie. Start
 * applies the faint's consequences and plays the begin animation. Begin and Loop keep replaying
 * the loop animation, and LoopUpdate switches to the end animation once the cookie is cleared. End
 * either faints again, if the cookie was set again meanwhile, or closes the action. Faint, Awaken
 * and IsFainted are the only code here that touches the cookie. OnCancel clears it and undoes the
 * camera lock and head-look suppression that StartFaint set up.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
	internal sealed class FaintEntityAction : EntityActionDriver
	{
		/// <summary>
		/// Pitch for the locked camera heading set in StartFaint; the value is π/4.
		/// </summary>
		private const float LookDownTilt = 0.7853982f;

		public static string KindCode()
		{
			return "dornenor.entityAction.Faint";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public FaintEntityAction()
		{
			RegisterState("Begin", Begin, false);
			// Only Loop has an update callback, so waking is detected only while the loop
			// animation runs.
			RegisterState("Loop", Loop, false, LoopUpdate, true);
			RegisterState("End", End, false);
		}

		public override bool Cancellable(Entity entity)
		{
			// Only entities without player logic can cancel a faint; players must wait for the
			// cookie to clear.
			return entity.PlayerEntityLogic == null;
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			StartFaint(entity, facade);
			RunAnimation(entity, "dornenor.emote.Faint.begin", "Begin");
		}

		public void Begin(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Faint.loop", "Loop");
		}

		public void Loop(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Faint.loop", "Loop");
		}

		public void LoopUpdate(Entity entity, EntityUniverseFacade facade)
		{
			if (!IsFainted(entity))
			{
				RunAnimation(entity, "dornenor.emote.Faint.end", "End");
			}
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			// If the cookie was set again during the end animation, the whole faint restarts, and
			// StartFaint applies its penalties a second time.
			if (IsFainted(entity))
			{
				StartFaint(entity, facade);
				RunAnimation(entity, "dornenor.emote.Faint.begin", "Begin");
			}
			else
			{
				// The next action is cleared before OnCancel, which then wakes the entity and
				// restores the player's camera.
				entity.Logic.ActionFacade.NoNextAction();
				OnCancel(entity);
			}
		}

		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			Awaken(entity);
			var player = entity.PlayerEntityLogic;
			if (player == null)
			{
				return;
			}

			player.SetFainting(false);
			player.SetLockedCamera(null, null, false);
			player.SupressHeadLooking = false;
		}

		public static bool IsFainted(Entity entity)
		{
			return entity.Logic.ActionFacade.GetActionCookie("isFainted", false);
		}

		public static void Awaken(Entity entity)
		{
			entity.Logic.ActionFacade.SetActionCookie("isFainted", false);
		}

		public static void Faint(Entity entity)
		{
			entity.Logic.ActionFacade.SetActionCookie("isFainted", true);
		}

		private static void StartFaint(Entity entity, EntityUniverseFacade facade)
		{
			var player = entity.PlayerEntityLogic;
			if (player == null)
			{
				return;
			}

			// Creative mode skips every status and money consequence below, but the faint and
			// camera lock further down still apply.
			var isSleepy = player.StatusManager.HasEffect(PlayerStatusEffects.Sleepy);
			var isExausted = player.StatusManager.HasEffect(PlayerStatusEffects.Exhausted);

			if (!player.CreativeModeEnabled())
			{
				// A faint while already Sleepy or Exhausted sends the player home. A first faint
				// only makes them Sleepy.
				if (isSleepy || isExausted)
				{
					if (!player.CantGetExhausted && !player.IsInQuestLocation)
					{
						player.ResetTeleportBounds();
						player.UndockAndTeleport(player.GetHome());
						player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
						player.StatusManager.RemoveStatus(PlayerStatusEffects.Sleepy);
						// The int cast truncates the loss. For example, a factor of 0.1 on 1234
						// money loses 123.
						var amountLost = (int)(player.Inventory().GetMoney()*Constants.PetalLossOnReturnHome);
						player.Inventory().AdjustMoney(-amountLost);
						player.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.ReturnedHomeNotification, entity.Step, NotificationParams.CreateFromInt(amountLost)));
					}
					else
					{
						// If the player can't get exhausted or is in a quest location, there is no
						// teleport and no money loss. Exhausted is downgraded to Sleepy.
						player.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.ReturnedHomeFailedNotification, entity.Step, NotificationParams.EmptyParams));
						player.StatusManager.RemoveStatus(PlayerStatusEffects.Exhausted);
						player.StatusManager.AddStatus(PlayerStatusEffects.Sleepy);
					}
				}
				else
				{
					player.StatusManager.AddStatus(PlayerStatusEffects.Sleepy);
					player.ShowNotification(GameContext.NotificationDatabase.CreateNotificationFromCode(Constants.SleepyNotification, entity.Step, NotificationParams.EmptyParams));
				}
			}
			
			Faint(entity);
			player.ToggleMapMode(false);
			// The camera is locked at the faint position, with the heading's X negated and tilted
			// down by LookDownTilt.
			player.SetLockedCamera(entity.Physics.Position, new Heading(-player.Heading().X, LookDownTilt), false);
			player.SupressHeadLooking = true;
		}
		
		public override bool LocksPlayerPosition()
		{
			return true;
		}
	}
}
