/*
 * Runs the non-public spawntile command, which gives the caller or a named player one placer item
 * for a tile code. It builds a small blob naming the placer kind and the tile, and asks the item
 * database to spawn it. SetCheated is called only when the spawn returns a real item.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands
{
    internal sealed class SpawnTileCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "spawntile"; }
        }

        public string Usage
        {
            get { return "commands.spawnTile.description"; }
        }

        public bool Public
        {
            get { return false; }
        }

        public String Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            responseParams = new object[] {};
            if (bits.Length < 2)
            {
                return "commands.invalidArgs";
            }

            String userName;
            String tileCode;

            // Two tokens mean the caller plus a tile code. Three or more mean bits[1] is the
            // player and bits[2] is the tile, and any later tokens are ignored.
            if (bits.Length < 3)
            {
                userName = connection.Credentials.Username;
                tileCode = bits[1];
            }
            else
            {
                userName = bits[1];
                tileCode = bits[2];
            }

            var userEntity = api.FindPlayerEntityId(userName);
            if (userEntity.IsNull())
            {
                responseParams = new object[] {userName};
                return "commands.noSuchPlayer";
            }

            Entity entity;
            if (!api.TryGetEntity(userEntity, out entity))
            {
                return "commands.playerEntityNotFound";
            }

            // The tile code is wrapped in a placer item description instead of being spawned
            // directly.
            var placerBlob = BlobAllocator.Blob(true);
            placerBlob.SetString("kind", "dornenor.item.Placer");
            placerBlob.SetString("tile", tileCode);
            var item = GameContext.ItemDatabase.SpawnItem(placerBlob, null);
            Blob.Deallocate(ref placerBlob);

            // A NullItem result is treated as an unknown tile code.
            if (item == Items.Item.NullItem)
            {
                return "commands.spawnTile.notFound";
            }

            api.Facade().SetCheated();

            // The player receives a stack of exactly one placer.
            entity.Inventory.GiveItem(new ItemStack(item, 1), false);
            return "commands.spawnTile.success";
        }
    }
}
