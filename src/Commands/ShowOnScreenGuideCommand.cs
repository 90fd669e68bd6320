/*
 * Debug command that shows the on-screen guide named in bits[1] to the calling player and records
 * it as seen. It checks that the guide exists, packs its name into a blob, finds the player by
 * username and triggers the ShowOnScreenGuide effect on that entity.
 */
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Server;
using Plukit.Base;

namespace Dornenor.Commands
{
    internal class ShowOnScreenGuideCommand : ICommandBuilder
    {
        public string Kind
        {
            get
            {
                return "showOnScreenGuide";
            }
        }

        public string Usage
        {
            get
            {
                return "commands.showOnScreenGuide.description";
            }
        }

        public bool Public
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The guide name must be supplied.
        /// </summary>
        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams)
        {
            responseParams = new object[0];
            if (bits.Length < 2)
                return "commands.invalidArgs";

            // An unknown guide name fails before any player lookup.
            if (GameContext.OnScreenGuidesDatabase.GetGuide(bits[1]) == null)
                return "commands.showOnScreenGuide.fail";

            // The effect builder receives the guide name under the "guide" key of a pooled blob.
            var value = BlobAllocator.Blob(true);
            value.SetString("guide", bits[1]);
            var username = connection.Credentials.Username;
            // As in GiveRecipeItemsCommand, the player is found through the account username, not
            // the connection's entity id.
            var id = api.FindPlayerEntityId(username);
            if (id.IsNull())
            {
                responseParams = new object[1] { username };
                return "commands.noSuchPlayer";
            }
            Entity entity;
            if (!api.TryGetEntity(id, out entity))
                return "commands.playerEntityNotFound";

            var effectTrigger = ShowOnScreenGuideEffectBuilder.BuildTrigger(value);
            entity.Effects.Trigger(effectTrigger);
            // The guide is marked seen only after its effect has been triggered.
            entity.PlayerEntityLogic.MarkOnScreenGuideSeen(bits[1]);

            return "commands.success";
        }
    }
}
