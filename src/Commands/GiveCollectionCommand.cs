/*
 * Gives a player one of every item, seed and tile whose collectable component belongs to a named
 * collection grouping. With one argument the collection goes to the caller; with two, the first
 * names the player. Entries are gathered from the three databases into one list with empty
 * filters, then matched by grouping here.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal class GiveCollectionCommand : ICommandBuilder {

        public string Kind { get { return "givecollection"; } }
        public string Usage { get { return "commands.giveCollection.description"; } }
        public bool Public { get { return false; } }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            responseParams = new object[0];
            if (bits.Length < 2) {
                return "commands.invalidArgs";
            }

            var collectionName = bits[1];
            var playerName = connection.Credentials.Username;

            if (bits.Length > 2)
            {
                playerName = bits[1];
                collectionName = bits[2];
            }
            
            var playerEntityId = api.FindPlayerEntityId(playerName);
            if (playerEntityId.IsNull()) {
                responseParams = new object[] { playerName };
                return "commands.noSuchPlayer";
            }

            Entity playerEntity;
            if (!api.TryGetEntity(playerEntityId, out playerEntity)) {
                return "commands.playerEntityNotFound";
            }
                
            var list = new List<Item>();
            // All three searches append to the same list and take the same empty include and
            // exclude sets, so the list holds everything those searches return under no filtering.
            GameContext.ItemDatabase.SearchByFilter(list, _emptyFilters, _emptyFilters, _emptyFilters, null, true, false, false, false);
            GameContext.PlantDatabase.GetSeedsByFilter(list, PlantDatabase.CreateFilters(null, null, null), PlantDatabase.CreateFilters(null, null, null), null, true, false, false, false);
            GameContext.TileDatabase.SearchByFilter(list, _emptyFilters, _emptyFilters, _emptyFilters, null, true, false, false, false);
            
            foreach (var item in list) {
                if (item.GetComponents().Contains<CollectableComponent>()) {
                    // Matching is an exact, case-sensitive string comparison of the collection
                    // name against the component's grouping. Each match gives one copy, and the
                    // result of the give is not checked.
                    if(collectionName.Equals(item.GetComponents().Get<CollectableComponent>().Grouping()))
                        playerEntity.Inventory.GiveItem(new ItemStack(item, 1),false);
                }
            }

            api.Facade().SetCheated();
            return "commands.success";
        }

        /// <summary>
        /// Shared empty set passed as every filter argument in the searches above.
        /// </summary>
        private readonly HashSet<string> _emptyFilters = new HashSet<string>();

    }
}
