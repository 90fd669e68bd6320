/*
 * Dialogue command, registered as moveToTotem, that walks the speaker to the waypoint of a totem
 * of a given type. It parses the same optional movement tokens as MoveToCommand. It then looks up
 * a valid totem through the server's village director and forwards the timesteps of the move.
 * Verify also checks that the totem code has a configuration.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class MoveToVillagerCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "moveToTotem";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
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

			// The speed boost is applied before the totem lookup, so it takes effect even when no
			// totem is found and no move happens.
			if (bits.Length > 4)
			{
				api.Speaker.WalkQuickly(double.Parse(bits[4]));
			}

			var allowInterruption = false;
			if (bits.Length > 5)
			{
				//this exists as an extra bool since not all callers of MoveToLocation will want to be interruptible by the player, and the default is to not allow.
				allowInterruption = bool.Parse(bits[5]);
			}


			var totemCode = bits[1];

			Totem totem;
			// Without a valid totem of that type the command ends without yielding, and the
			// dialogue carries on at once.
			if (!ServerContext.VillageDirector.Village.TryGetValidTotemOfType(totemCode, out totem))
			{
				yield break;
			}

			foreach (var moveResponse in api.MoveToLocation(totem.Waypoint, keepPlayerInSight, speedUpWhenNearbyPlayer, allowInterruption))
			{
				yield return moveResponse;
			}
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for moveTo. Needs: totemCode, [opt]keepPlayerInSight, [opt]speedUpWhenNearbyPlayer, [opt]walkSpeedBoost, [opt]interruptable.");
			}

			// The result is unused. The call runs so that the totem configuration lookup happens
			// at verify time.
			GameContext.TotemDatabase.GetTotemConfiguration(bits[1]);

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
