/*
 * Toggles tripod mode on the caller's player entity. The entity is found through the connection's
 * entity id rather than a username.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class TripodCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "tripod";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.tripod.description";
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
			// An unset connection entity id replies noSuchPlayer before any entity lookup is
			// tried.
			Dornenor.Logic.EntityId entityForPlayer = connection.ConnectionEntityId;
			if (entityForPlayer.IsNull())
			{
				// This branch reads bits[1] when an argument was given.
				responseParams = new object[]{ bits.Length > 1 ? bits[1] : string.Empty };
				return "commands.noSuchPlayer";
			}
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				 responseParams = new object[0];
				 return "commands.playerEntityNotFound";
			}
			PlayerEntityLogic playerEntity = entity.Logic as PlayerEntityLogic;
			playerEntity.ToggleTripodMode();
			responseParams = new object[0];
			return "commands.tripod.success";
		}
	}
}
