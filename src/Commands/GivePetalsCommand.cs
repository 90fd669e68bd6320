/*
 * Adds money to a player's inventory, marks the world as cheated and, for entities with player
 * logic, shows a receive-money notification. Execute first picks the recipient and checks that the
 * entity exists. It then parses and bounds-checks the amount before changing anything.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class GivePetalsCommand : ICommandBuilder {

        public string Kind {
            get {
                return "givepetals";
            }
        }

        public string Usage {
            get {
                return "commands.givePetals.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            // The last argument is always the amount. With two arguments the caller receives it,
            // and with three or more bits[1] names the recipient. Example: "givepetals 50" gives
            // the caller 50, while "givepetals name 50" gives the player "name" 50.
            if (bits.Length < 2) {
                return "commands.invalidArgs";
            }

            var username = connection.Credentials.Username;
            if (bits.Length > 2) {
                username = bits[1];
            }

            var playerEntityId = api.FindPlayerEntityId(username);

            if (playerEntityId.IsNull()) {
                responseParams = new object[] { username };
                return "commands.noSuchPlayer";
            }

            Entity player;

            if (!api.TryGetEntity(playerEntityId, out player)) {
                return "commands.playerEntityNotFound";
            }

            var amtStr = bits[bits.Length - 1];

            int amount;
            if (!int.TryParse(amtStr, out amount)) {
                return "commands.givePetals.invalidNumber";
            }

            // Rejects zero or negative amounts and any amount that would push the balance past
            // Int32.MaxValue. The sum is computed in long so it can't wrap. Example: a balance of
            // 2147483600 plus 100 gives 2147483700, which is above 2147483647, so the command
            // fails.
            if (amount < 1 || (long)player.Inventory.GetMoney() + amount > Int32.MaxValue) {
                return "commands.givePetals.invalidNumber";
            }

            player.Inventory.AdjustMoney(amount, false);
            // The cheated flag is set only after the money has been added.
            api.Facade().SetCheated();

            responseParams = new object[] { username, amount };

            var playerLogic = player.PlayerEntityLogic;
            // Only entities with player logic get the notification. The money has already been
            // added either way.
            if (playerLogic != null) {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.receiveMoney", player.Step,
                    NotificationParams.CreateFromInt(amount), false);

                playerLogic.ShowNotification(notification);
            }

            return "commands.givePetals.success";
        }
    }
}
