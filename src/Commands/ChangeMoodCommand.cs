/*
 * Raises or lowers by one step the mood of the farm animal the caller is looking at, and marks the
 * world as cheated. The caller comes from the connection, not from the argument; the argument is
 * parsed only as the direction.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;
namespace Dornenor.Commands {
	internal sealed class ChangeMoodCommand : ICommandBuilder {

		public string Kind => "changeMood";
		public string Usage => "commands.changeMood.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
			responseParams = new object[0];
			if (bits.Length < 2)
				return "commands.invalidArgs";

			var connectionEntityId = connection.ConnectionEntityId;
			if (connectionEntityId.IsNull()) {
				responseParams = new object[] { bits[1] };
				return "commands.noSuchPlayer";
			}

			Entity entity;
			if (!api.TryGetEntity(connectionEntityId, out entity)) {
				responseParams = new object[0];
				return "commands.playerEntityNotFound";
			}

			bool moodUpDown;
			// "true" raises mood and "false" lowers it; anything bool.TryParse rejects gives
			// invalidArgs.
			if (!bool.TryParse(bits[1], out moodUpDown))
				return "commands.invalidArgs";

			EntityId lookingAtEntityId;
			if (!entity.Logic.ItemFacade.LookingAtEntity(out lookingAtEntityId))
				return "commands.changeMood.animalNotFound";

			Entity lookingAtEntity;
			if (!api.TryGetEntity(lookingAtEntityId, out lookingAtEntity))
				return "commands.changeMood.animalNotFound";
			// A looked-at entity whose logic is not a farm animal is reported the same way as
			// having no target at all.
			var logic = lookingAtEntity.Logic as FarmAnimals.FarmAnimalEntityLogic;
			if (logic == null)
				return "commands.changeMood.animalNotFound";

			if (moodUpDown) {
					logic.Status.AdjustMood(1);
				} else {
					logic.Status.AdjustMood(-1);
				}

			api.Facade().SetCheated();

			return "commands.changeMood.success";
		}

	}
}
