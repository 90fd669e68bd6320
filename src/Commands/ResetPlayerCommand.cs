/*
 * Resets the caller's items and moves them to the default spawn point. The entity comes from the
 * connection rather than a username, and both lookups must succeed before anything changes.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class ResetPlayerCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "resetplayer";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.resetPlayer.description";
			}
		}

		public bool Public
		{
			get
			{
				return false;
			}
		}

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
		{
			EntityId entityForPlayer = connection.ConnectionEntityId;
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}
			PlayerEntityLogic playerEntity = entity.PlayerEntityLogic;
			if (playerEntity == null)
			{
				responseParams = new object[0];
				return "commands.notAPlayer";
			}
			// Items are reset before the teleport. The teleport's boolean result is not checked,
			// so the success key is returned either way.
			playerEntity.ResetItems();
			entity.PlayerEntityLogic.UndockAndTeleport(Constants.DefaultSpawn);
			responseParams = new object[0];
			return "commands.resetPlayer.success";
		}
	}
}
