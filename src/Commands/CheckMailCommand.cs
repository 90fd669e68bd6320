/*
 * Lets the connected player check their mail. With at least one letter it hands the check-mail
 * entity action to the player's entity; with none it shows a no-mail notification instead. Both
 * outcomes reply with the same generic success code.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Server;

namespace Dornenor.Commands {

    internal sealed class CheckMailCommand : ICommandBuilder {

        public string Kind => "checkMail";
        public string Usage => "commands.checkMail.description";
        public bool Public => false;

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            // responseParams is an out parameter and is not set up front here, so each return path
            // assigns it before returning.
            var connectionEntityId = connection.ConnectionEntityId;
            if (connectionEntityId.IsNull()) {
                responseParams = new object[] { connection.Credentials.Username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            if (!api.TryGetEntity(connectionEntityId, out entity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }
            // The action is passed to the entity's action facade rather than run in this method;
            // the notification is stamped with the entity's current step.
            if (entity.PlayerEntityLogic.MailCount > 0) {
                entity.Logic.ActionFacade.NextAction(EntityActions.CheckMailEntityAction.KindCode());
            } else {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.mail.NoMail", entity.Step, NotificationParams.EmptyParams, false);
                entity.PlayerEntityLogic.ShowNotification(notification);
            }
            responseParams = new object[0];
            return "commands.success";
        }

    }

}
