/*
 * Sends a mail with a subject and body from the caller to a named player's mailbox. The recipient
 * uid comes from the online player entity when possible, and otherwise from the rights manager's
 * username table, so offline players known there can still receive mail. With neither,
 * noSuchPlayer is returned.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class SendMailCommand : ICommandBuilder {

        public string Kind => "mail";
        public string Usage => "commands.mail.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            // Only bits 1 to 3 are read, as name, subject and body; any further bits are ignored.
            if (bits.Length < 4)
                return "commands.invalidArgs";

            var playerName = bits[1];

            var playerEntityId = api.FindPlayerEntityId(playerName);
            
            string recipientUid = null;

            if(!playerEntityId.IsNull())
            {
                Entity recipientEntity;
			    if (api.TryGetEntity(playerEntityId, out recipientEntity))
			    {
				    recipientUid = recipientEntity.PlayerEntityLogic.Uid();
			    }
            }
			
			if (recipientUid == null)
			{
				string uidByName;
				if (ServerContext.RightsManager.TryGetUIDByUsername(playerName, out uidByName))
					recipientUid = uidByName;
			}

			if (recipientUid != null) {
				var sender = connection.Credentials.Username;
				var subject = bits[2];
				var body = bits[3];
				// The mail is created with the caller's username as sender and handed to the
				// universe facade for delivery.
				var mailItem = GameContext.MailDatabase.CreateMail(sender, subject, body);
				api.Facade().SendMail(recipientUid, mailItem, false);

				responseParams = new object[] { playerName };
				return "commands.mail.success";
			}
            responseParams = new object[] { playerName };
            return "commands.noSuchPlayer";
        }

    }
}
