/*
 * Runs the public describeitem command, which serializes the active inventory item of the caller,
 * or of a named player, into a blob and returns its text form. The text is also written to the
 * console.
 */
using System;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.Commands
{
    internal sealed class DescribeItemCommand : ICommandBuilder
    {
        public string Kind
        {
            get { return "describeitem"; }
        }

        public string Usage
        {
            get { return "commands.describeItem.description"; }
        }

        public bool Public
        {
            get { return true; }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api,
            out object[] responseParams)
        {
            EntityId id;

            // An optional name selects another player; without one, the connection's own entity id
            // is used and no name lookup happens.
            if (bits.Length >= 2)
            {
                var name = bits[1];
                id = api.FindPlayerEntityId(name);

                if (id.IsNull())
                {
                    responseParams = new object[] {name};
                    return "commands.noSuchPlayer";
                }
            }
            else
            {
                id = connection.ConnectionEntityId;
            }

            Entity entity;
            if (!api.TryGetEntity(id, out entity))
            {
                responseParams = new object[] {};
                return "commands.playerEntityNotFound";
            }

            // A fresh blob receives the active item through Store, and its ToString output becomes
            // both the console line and the single response parameter.
            var itemBlob = BlobAllocator.Blob(true);
            entity.Inventory.ActiveItem().Store(itemBlob);
            var output = itemBlob.ToString();
            Console.WriteLine("DescribeItem: " + output);
            responseParams = new object[] {output};
            return "commands.describeItem.success";
        }
    }
}
