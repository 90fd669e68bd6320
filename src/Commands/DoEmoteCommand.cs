/*
 * Plays an emote, looked up by short code in the emote database, either on the caller's entity or,
 * when asked, on the entity the caller is looking at. Execute resolves the caller first and then
 * checks that an emote code was given. It may switch to the looked-at entity, and then hands the
 * found configuration to BaseEffects.Emote. Each outcome is returned as a localisation key plus
 * its parameters.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Server;

namespace Dornenor.Commands {
    internal sealed class DoEmoteCommand : ICommandBuilder {

        public string Kind {
            get {
                return "doemote";
            }
        }

        public string Usage {
            get {
                return "commands.doemote.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            var entity = connection.ConnectionEntityId;
            Entity controlling;

            if (!api.TryGetEntity(entity, out controlling)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.emote.missingParam";
            }

            if (bits.Length > 2) {
                bool lookingAtEntity;
                // A truthy third argument, as parsed by Truthiness, switches the target to the
                // entity the caller is looking at. A falsy or unparsable third argument keeps the
                // caller as the target.
                if (Truthiness.TryParse(bits[2], out lookingAtEntity) && lookingAtEntity) {
                    if (!controlling.Logic.ItemFacade.LookingAtEntity(out entity)) {
                        responseParams = new object[0];
                        return "commands.entityNotFound";
                    }

                    // The looked-at entity is fetched into controlling, so the emote below plays
                    // on it rather than on the caller.
                    if (!api.TryGetEntity(entity, out controlling)) {
                        responseParams = new object[0];
                        return "commands.entityNotFound";
                    }
                }
            }

            EmoteConfiguration configuration;

            if (GameContext.EmoteDatabase.TryGetByShortCode(bits[1], out configuration)) {
                BaseEffects.Emote(controlling, configuration);
                responseParams = new object[0];
                return "";
            }

            // An unknown code is echoed back as the message parameter so the reply can name it.
            responseParams = new object[] { bits[1] };
            return "commands.emote.noSuchEmote";
        }
    }
}
