/*
 * Makes a player look like a villager. The player's character design is copied from the villager
 * definition's initial design, then each piece of the villager's initial outfit is given to the
 * player and equipped. With one argument the caller is the target; with two, the first names the
 * player and the second the villager. The world is marked cheated whether or not every piece fit.
 */
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands {
	internal sealed class DittoCommand : ICommandBuilder {

		public string Kind => "ditto";
		public string Usage => "commands.ditto.description";
		public bool Public => false;

		public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            if (bits.Length < 2)
				return "commands.invalidArgs";
			string targetedPlayerName, targetedVillagerName;
			if (bits.Length > 2) {
				targetedPlayerName = bits[1];
				targetedVillagerName = bits[2];
			} else {
				targetedPlayerName = connection.Credentials.Username;
				targetedVillagerName = bits[1];
			}
			var playerEntityId = api.FindPlayerEntityId(targetedPlayerName);
			if (playerEntityId.IsNull()) {
				responseParams = new object[] { targetedPlayerName };
				return "commands.noSuchPlayer";
			}
			Entity playerEntity;
			if (!api.TryGetEntity(playerEntityId, out playerEntity))
				return "commands.playerEntityNotFound";

			var player = playerEntity.PlayerEntityLogic;
			if (player == null) {
				responseParams = new object[0];
				return "commands.notAPlayer";
			}

			VillagerDefinition villager;
			// Any exception from the definition lookup is treated as an unknown villager name.
			try {
				villager = ServerContext.VillagerDefinitionDatabase.Get(targetedVillagerName);
			} catch {
                responseParams = new object[] { targetedVillagerName };
				return "commands.villagerNotFound";
			}

			player.CharacterDesign().AssignFrom(GameContext.CharacterDesignDatabase.GetCharacterDesign(villager.InitialDesign));
			player.CharacterDesign().ChangeRevision();

			var outfit = GameContext.CharacterDesignDatabase.GetCharacterOutfit(villager.InitialOutfit);
			
			// Slots are filled in the fixed order shirt, trousers, shoes, accessory, hat. The
			// chain stops at the first slot whose item cannot be placed, leaving earlier pieces
			// equipped and later ones not given.
			var equipSuccess = EquipClothingForSlot(playerEntity, outfit, CharacterOutfit.ClothingSlot.Shirt);
			if (equipSuccess) {
				equipSuccess = EquipClothingForSlot(playerEntity, outfit, CharacterOutfit.ClothingSlot.Trousers);
			}
			if (equipSuccess) {
				equipSuccess = EquipClothingForSlot(playerEntity, outfit, CharacterOutfit.ClothingSlot.Shoes);
			}
			if (equipSuccess) {
				equipSuccess = EquipClothingForSlot(playerEntity, outfit, CharacterOutfit.ClothingSlot.Accessory);
			}
			if (equipSuccess) {
				equipSuccess = EquipClothingForSlot(playerEntity, outfit, CharacterOutfit.ClothingSlot.Hat);
			}

			api.Facade().SetCheated();
            responseParams = new object[] { targetedPlayerName };
            return equipSuccess ? "commands.ditto.success" : "commands.ditto.notEnoughSpace";
		}

		/// <summary>
		/// Gives one copy of the slot's item to the inventory and equips it from the index where it
		/// landed. An empty slot counts as success, and a negative index from GiveItem means there
		/// was no room, reported as false.
		/// </summary>
		private static bool EquipClothingForSlot(Entity entity, CharacterOutfit outfit, CharacterOutfit.ClothingSlot slot) {
			var item = outfit.GetClothingInSlot(slot);
			if (item.Same(Item.NullItem))
				return true;
			int index;
			entity.Inventory.GiveItem(new ItemStack(item, 1), false, out index);
			if (index < 0)
				return false;
			entity.Inventory.EquipClothingIntoSlot(slot, index);
			return true;
		}

	}
}
