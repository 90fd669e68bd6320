using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	/// <summary>
	/// Clears the caller's items and moves them to the default spawn point.
	/// </summary>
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
			Entity entityEntity;
			if (!api.TryGetEntity(entityForPlayer, out entityEntity))
			{
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}
			PlayerEntityLogic playerEntity = entityEntity.PlayerEntityLogic;
			if (playerEntity == null)
			{
				responseParams = new object[0];
				return "commands.notAPlayer";
			}
			// Items are reset before the teleport, so both happen together.
			playerEntity.ResetItems();
			entityEntity.PlayerEntityLogic.UndockAndTeleport(Constants.DefaultSpawn);
			responseParams = new object[0];
			return "commands.resetPlayer.success";
		}
	}
}
