/*
 * Creates a predefined mail from a mail code and delivers it straight to the caller's own mailbox,
 * then marks the world as cheated.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class SendMailByCodeCommand : ICommandBuilder {

        public string Kind => "mailcode";
        public string Usage => "commands.mailcode.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var playerEntityId = connection.ConnectionEntityId;

            Entity playerEntity;

            if (!api.TryGetEntity(playerEntityId, out playerEntity))
            {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            if (bits.Length < 2)
			{
                responseParams = new object[0];
                return "commands.invalidArgs";
			}

            // The uid is the caller's own, so the mail made from the code goes to whoever ran the
            // command.
            var recipientMailCode = bits[1];
            var recipientUid = playerEntity.PlayerEntityLogic.Uid();

			// A null uid falls through to invalidArgs without creating any mail.
			if (recipientUid != null) {
				
				var mailItem = GameContext.MailDatabase.CreateMail(recipientMailCode);
				api.Facade().SendMail(recipientUid, mailItem, false);

                responseParams = new object[0];
                api.Facade().SetCheated();
				return "commands.mail.success";
			}
			responseParams = new object[0];
            return "commands.invalidArgs";
        }

    }
}
