/*
 * Plays an emote, found by short code in the emote database, on the caller's own entity. Unlike
 * doemote it is public and cannot target another entity.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class EmoteCommand : ICommandBuilder {

        public string Kind {
            get {
                return "emote";
            }
        }

        public string Usage {
            get {
                return "commands.emote.description";
            }
        }

        public bool Public {
            get {
                return true;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var entity = connection.ConnectionEntityId;
            Entity controlling;

            if (!api.TryGetEntity(entity, out controlling)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            // bits[0] is the command word, so the emote code needs at least two entries.
            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.emote.missingParam";
            }

            EmoteConfiguration configuration;

            if (GameContext.EmoteDatabase.TryGetByShortCode(bits[1], out configuration)) {
                BaseEffects.Emote(controlling, configuration);
                responseParams = new object[0];
                return "";
            }

            // An unknown code is echoed back as the message parameter.
            responseParams = new object[] { bits[1] };
            return "commands.emote.noSuchEmote";
        }
    }
}
