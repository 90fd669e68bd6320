/*
 * Execute checks for a name argument and for the caller's player logic before anything is loaded.
 * A "dornenor."-prefixed name is looked up in the character design database. Any other name is
 * read from disk, parsed as JSON and restored into a new CharacterDesign. The result is copied
 * into the player's existing design with AssignFrom, and then ChangeRevision is called on it.
 */
using System;
using System.IO;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;

namespace Dornenor.Commands {
    /// <summary>
    /// Applies a character design to the caller: a built-in one by a "dornenor." code, or else a JSON
    /// file in the local content directory.
    /// </summary>
    internal sealed class LoadCharacterDesignCommand : ICommandBuilder {
        /// <summary>
        /// Selects the database branch. The whole argument, prefix included, is used as the lookup
        /// code.
        /// </summary>
        private const string CodeBase = "dornenor.";

        public string Kind {
            get {
                return "loadDesign";
            }
        }

        public string Usage {
            get {
                return "commands.loadDesign.description";
            }
        }

        public bool Public {
            get {
                return false;
            }
        }

        public string Execute(string[] bits, Blob blob, ClientServerConnection connection, ICommandsApi api, out object[] responseParams) {
            if (bits.Length < 2) {
                responseParams = new object[0];
                return "commands.loadDesign.needFileName";
            }
            var file = bits[1];
            var entity = connection.ConnectionEntityId;

            Entity playerEntity;

            if (!api.TryGetEntity(entity, out playerEntity)) {
                responseParams = new object[0];
                return "commands.playerEntityNotFound";
            }

            var playerLogic = playerEntity.PlayerEntityLogic;
            if (playerLogic == null) {
                responseParams = new object[0];
                return "commands.notAPlayer";
            }

            CharacterDesign design;

            if (file.StartsWith(CodeBase)) {
                if (!GameContext.CharacterDesignDatabase.TryGetCharacterDesign(file, out design)) {
                    responseParams = new object[] { file };
                    return "commands.loadDesign.noSuchDesign";
                }
            } else {
                // The path is built by plain concatenation with the extension appended. Example:
                // the argument "hero" becomes LocalContentDirectory + "hero.characterdesign".
                var path = GameContext.ContentLoader.LocalContentDirectory + file + ".characterdesign";

                // Any exception from opening, parsing or restoring is reported as noSuchFile, with
                // the file name and extension as the parameter.
                try {
                    var blobDown = BlobAllocator.Blob(true);

                    using (var stream = AtomicFile.ReadStream(path, false)) {
                        stream.Seek(0L, SeekOrigin.Begin);
                        blobDown.LoadJsonStream(stream);
                    }
                    design = new CharacterDesign();

                    // The design data is read from the "design" entry of the loaded blob.
                    design.Restore(blobDown.FetchBlob("design"));
                    Blob.Deallocate(ref blobDown);

                } catch (Exception) {
                    responseParams = new object[] { file + ".characterdesign" };
                    return "commands.loadDesign.noSuchFile";
                }
            }

            // The loaded design is copied into the player's current design object, and the
            // revision change is made after the copy.
            playerLogic.CharacterDesign().AssignFrom(design);
            playerLogic.CharacterDesign().ChangeRevision();

            responseParams = new object[0];
            return "commands.loadDesign.success";
        }
    }
}
