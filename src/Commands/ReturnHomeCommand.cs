/*
 * Teleports the caller's player entity to its home location; the entity is found through the
 * connection's entity id.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class ReturnHomeCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "returnhome";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.returnhome.description";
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
			responseParams = new object[0];
			EntityId entityForPlayer = connection.ConnectionEntityId;
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}
			// When UndockAndTeleport returns false, the reply switches to the distance key and
			// carries the home location as its parameter. On success no parameters are sent.
			if (entity.PlayerEntityLogic.UndockAndTeleport(entity.PlayerEntityLogic.GetHome()))
			{
				return "commands.teleport.success";
			}
			responseParams = new object[]{ entity.PlayerEntityLogic.GetHome() };
			return "commands.teleport.distance";
		}
	}
}
