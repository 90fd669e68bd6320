/*
 * Bans a named player through the server rights manager, attaching any remaining arguments as a
 * free-text comment, and kicks the player if they are found online. The uid only comes from a live
 * player entity, so an offline player is banned by name with an empty uid and is not kicked.
 */
using System.Text;
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

	internal sealed class BanUserCommand : ICommandBuilder {

		public string Kind => "ban";
		public string Usage => "commands.ban.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
			if (bits.Length < 2)
				return "commands.invalidArgs";
			
			var playerName = bits[1];
			var banned = playerName;
			var banUid = "";
			var banComment = "";

			// Arguments after the name are rejoined with single spaces, so "ban bob too rude"
			// yields the comment "too rude".
			if (bits.Length > 2) {
				var commentBuilder = new StringBuilder();
				for (var i = 2; i < bits.Length; i++) {
					commentBuilder.Append(bits[i]);
					if (i < bits.Length - 1)
						commentBuilder.Append(" ");
				}
				banComment = commentBuilder.ToString();
			}

			var playerEntityId = api.FindPlayerEntityId(playerName);

			if (!playerEntityId.IsNull()) {
				Entity playerEntity;
				if (api.TryGetEntity(playerEntityId, out playerEntity))
					banUid = playerEntity.PlayerEntityLogic.Uid();
			}

			if (!ServerContext.RightsManager.BanUser(banned, banUid, banComment)) {
                responseParams = new object[] { playerName };
				return "commands.ban.failure";
			}

			if (!banUid.IsNullOrEmpty())
				api.KickPlayer(banUid);

            responseParams = new object[] { playerName };
            return "commands.ban.success";
        }

    }

}
