/*
 * Builds a physical mail item addressed to a named player and places it in the caller's inventory
 * instead of delivering it. The recipient uid comes from the online player entity when there is
 * one, and otherwise from the rights manager's username table. With neither, no item is made and
 * noSuchPlayer is returned.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class CreateMailItemCommand : ICommandBuilder {

        public string Kind => "createMail";
        public string Usage => "commands.mail.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {

            responseParams = new object[0];
            // Needs the command, recipient name, subject and body. Only bits 1 to 3 are read, so
            // any further bits are ignored rather than added to the body.
            if (bits.Length < 4)
                return "commands.invalidArgs";

            var playerName = bits[1];
            var playerEntityId = api.FindPlayerEntityId(playerName);
            string recipientUid = null;

            if (!playerEntityId.IsNull())
            {
                Entity recipientEntity;
                if (api.TryGetEntity(playerEntityId, out recipientEntity))
                {
                    recipientUid = recipientEntity.PlayerEntityLogic.Uid();
                }
            }
			
			// This fallback lets mail be addressed to a player the rights manager knows who is not
			// currently connected.
			if (recipientUid == null)
			{
				string uidByName;
				if (ServerContext.RightsManager.TryGetUIDByUsername(playerName, out uidByName))
					recipientUid = uidByName;
			}

            Entity senderEntity;
            PlayerEntityLogic senderPlayerEntity;

            // This lookup uses the entity id of the caller, so the item goes to the caller's
            // inventory whether the named player is online or not.
            if (!api.TryGetEntity(api.FindPlayerEntityId(connection.Credentials.Username), out senderEntity))
            {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            senderPlayerEntity = senderEntity.PlayerEntityLogic;
            if (senderPlayerEntity == null)
            {
                responseParams = new object[0];
                return "commands.notAPlayer";
            }

            if (recipientUid != null) {
				var sender = connection.Credentials.Username;
				var subject = bits[2];
				var body = bits[3];

				// The mail records the caller's username as its sender, while the recipient uid is
				// stored on the physical item built from it.
				var mailItem = GameContext.MailDatabase.CreateMail(sender, subject, body);
				var item = PhysicalMailItemBuilder.FromMail(mailItem, recipientUid);
                senderPlayerEntity.GiveItem(new ItemStack(item, 1), api.Facade(), false);
                responseParams = new object[] { playerName };
                return "commands.mail.success";
            }
            responseParams = new object[] { playerName };
            return "commands.noSuchPlayer";
        }

    }
}
