/*
 * Lifts a mute from a named player through the rights manager and tells that player they are
 * unmuted. The name must resolve to an entity, because the rights manager is addressed by the uid
 * read from its player logic, not by the typed name.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands
{
	internal sealed class UnMuteUserCommand : ICommandBuilder
	{
		public string Kind
		{
			get
			{
				return "unmute";
			}
		}

		public string Usage
		{
			get
			{
				return "commands.unmute.description";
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
			if (bits.Length < 2)
			{
				return "commands.invalidArgs";
			}
			string username = bits[1];
			Dornenor.Logic.EntityId entityForPlayer = api.FindPlayerEntityId(username);
			if (entityForPlayer.IsNull())
			{
				responseParams = new object[]{ username };
				return "commands.noSuchPlayer";
			}
			Entity entity;
			if (!api.TryGetEntity(entityForPlayer, out entity))
			{
				return "commands.playerEntityNotFound";
			}
			string uid = entity.PlayerEntityLogic.Uid();
			// A false result replies unmute.failure with the name, and the player gets no message;
			// the unmuted message goes out only after success.
			if (!ServerContext.RightsManager.UnmuteUser(uid))
			{
				responseParams = new object[]{ username };
				return "commands.unmute.failure";
			}
			api.MessagePlayer(uid, "server.youAreUnmuted", new object[0]);
			responseParams = new object[]{ username };
			return "commands.unmute.success";
		}
	}
}
