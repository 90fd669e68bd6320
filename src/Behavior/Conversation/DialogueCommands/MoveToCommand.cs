/*
 * Dialogue command that walks the speaker to a named waypoint and forwards every timestep that
 * api.MoveToLocation produces. Optional tokens tune the walk: keepPlayerInSight,
 * speedUpWhenNearbyPlayer, a walk speed boost, and whether the player may interrupt. Verify parses
 * the same tokens the same way, so a bad token is caught before the dialogue runs.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class MoveToCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "moveTo";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			// The defaults are: keep in sight false, speed up near the player true, no speed
			// boost, and not interruptible. With 'moveTo gate true', only keepPlayerInSight
			// changes.
			var keepPlayerInSight = false;
			if (bits.Length > 2)
			{
				keepPlayerInSight = bool.Parse(bits[2]);
			}

			var speedUpWhenNearbyPlayer = true;
			if (bits.Length > 3)
			{
				speedUpWhenNearbyPlayer = bool.Parse(bits[3]);
			}

			if (bits.Length > 4)
			{
				// The boost is applied to the speaker at once, before any movement begins.
				api.Speaker.WalkQuickly(double.Parse(bits[4]));
			}

			var allowInterruption = false;
			if (bits.Length > 5)
			{
				//this exists as an extra bool since not all callers of MoveToLocation will want to be interruptible by the player, and the default is to not allow.
				allowInterruption = bool.Parse(bits[5]);
			}

			// Forwarding each timestep keeps the dialogue on this command until the move's
			// enumeration ends.
			foreach (var moveResponse in api.MoveToLocation(bits[1], keepPlayerInSight, speedUpWhenNearbyPlayer, allowInterruption))
			{
				yield return moveResponse;
			}
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for moveTo. Needs: waypoint, [opt]keepPlayerInSight, [opt]speedUpWhenNearbyPlayer, [opt]walkSpeedBoost, [opt]interruptable.");
			}

			// Each optional token is validated only when present, and at the same position Execute
			// reads it from.
			bool boolVal;
			if (bits.Length > 2 && !bool.TryParse(bits[2], out boolVal))
			{
				throw new System.Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
			}

			if (bits.Length > 3 && !bool.TryParse(bits[3], out boolVal))
			{
				throw new System.Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
			}

			double doubleVal;
			if (bits.Length > 4 && !double.TryParse(bits[4], out doubleVal))
			{
				throw new System.Exception("Unable to parse the fourth argument as a double. Was: " + bits[4]);
			}

			if (bits.Length > 5 && !bool.TryParse(bits[5], out boolVal))
			{
				throw new System.Exception("Unable to parse the fifth argument as a bool. Was: " + bits[5]);
			}
		}
	}
}
