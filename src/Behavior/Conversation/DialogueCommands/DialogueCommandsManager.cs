/*
 * Routes custom dialogue commands to their builders by name and offers helpers that create items
 * from command arguments. The constructor fills a case-insensitive table keyed by each builder's
 * Kind. Handle runs the matching builder's Execute and passes on its timesteps, while
 * VerifyCommand checks a script line ahead of time. SpawnItemStack and SpawnItem turn a kind and
 * code pair into a blob for the item database.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Blob = Plukit.Base.Blob;
using BlobAllocator = Plukit.Base.BlobAllocator;
using Logger = Plukit.Base.Logger;
using Loader = Plukit.Base.Loader;
using Vector3D = Plukit.Base.Vector3D;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public sealed class DialogueCommandsManager {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so 'BRANCHTOTARGET' in a script finds the
        /// branchToTarget builder.
        /// </summary>
        private readonly Dictionary<string, IDialogueCommandBuilder> _commandBuilders = new Dictionary<string, IDialogueCommandBuilder>(StringComparer.OrdinalIgnoreCase);
        public DialogueCommandsManager() {
            foreach(Object obj in Loader.Instance<IDialogueCommandBuilder>()) {
                var builder = (IDialogueCommandBuilder)obj;
                // Because the table ignores case, two builders whose Kind differs only in case
                // also count as duplicates and stop construction with an exception.
                if(this._commandBuilders.ContainsKey(builder.Kind)) {
                    throw new Exception("Duplicate Dialogue command: " + builder.Kind);
                }
                this._commandBuilders.Add(builder.Kind, builder);
            }
        }

        public IEnumerable<Timestep> Handle(string[] bits, IDialogueCommandsApi api) {
            // bits[0] is the command name. An empty array or an unknown name falls through to the
            // log line and yields nothing, so the caller gets no waiting steps.
            if(bits.Length != 0 && this._commandBuilders.TryGetValue(bits[0], out var command)) {
                foreach(var timestep in command.Execute(bits, api)) {
                    yield return timestep;
                }

                yield break;
            }

            Logger.WriteLine("Custom command not recognized: " + (bits.Length != 0 ? bits[0] : ""));
        }

        public void VerifyCommand(string[] bits, Yarn.Dialogue dialogue) {
            if(bits.Length == 0) {
                return;
            }

            var command = bits[0];

            // Lines whose first word starts with $, or is if, elseif, else, endif or set in any
            // case, are accepted without further checks.
            if(command.StartsWith("$") || command.Equals("if", StringComparison.InvariantCultureIgnoreCase) || command.Equals("elseif", StringComparison.InvariantCultureIgnoreCase) ||
                command.Equals("else", StringComparison.InvariantCultureIgnoreCase) || command.Equals("endif", StringComparison.InvariantCultureIgnoreCase) || command.Equals("set", StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            if(this._commandBuilders.TryGetValue(command, out var value)) {
                value.Verify(bits, dialogue);
                return;
            }

            // A name with no builder is still valid when NPCConversationState.CustomCommands
            // contains it; otherwise verification fails.
            if (!NPCConversationState.CustomCommands.Contains(command)) {
                throw new Exception("Custom Dialogue command does not exist: " + command);
            }
        }

        /// <summary>
        /// arg[1] picks the item kind, and arg[2] gives the code, tile, plant, recipe or accessory.
        /// An optional arg[3] sets the quantity. For example, {x, plant, P, 3} builds a seed blob
        /// for plant P with quantity 3. With checkStack set, a bad kind or a null result throws;
        /// without it, a bad kind is logged and the default stack is returned.
        /// </summary>
        public static ItemStack SpawnItemStack(string[] arg, bool checkStack) {
            Blob blob = BlobAllocator.Blob(true);
            switch(arg[1]) {
            case "item":
                blob.SetString("code", arg[2]);
                break;
            case "tilePlacer":
                blob.SetString("kind", "dornenor.item.Placer");
                blob.SetString("tile", arg[2]);
                break;
            case "plant":
                blob.SetString("kind", "dornenor.item.Seed");
                blob.SetString("plant", arg[2]);
                break;
            case "recipe":
                blob.SetString("kind", "dornenor.item.Recipe");
                blob.SetString("recipe", arg[2]);
                break;
            case "clothing":
                blob.SetString("kind", "dornenor.item.Clothing");
                blob.SetString("accessory", arg[2]);
                break;
            default:
                if(checkStack) {
                    throw new Exception("Tried to spawn a NullItem stack. Invalid item kind: " + arg[1]);
                }
                Logger.WriteLine("Invalid item kind: " + arg[1]);
                return default(ItemStack);
            }
            if(arg.Length > 3) {
                // The quantity goes through int.Parse before being widened to long, so text
                // outside the int range throws.
                blob.SetLong("quantity", (long)int.Parse(arg[3]));
            }
            ItemStack result = GameContext.ItemDatabase.SpawnItemStack(blob, null);
            Blob.Deallocate(ref blob);
            if(checkStack && result.IsNull()) {
                throw new Exception("Tried to spawn a NullItem stack. See Console for an error message.");
            }
            return result;
        }

        /// <summary>
        /// Builds the same blobs as SpawnItemStack but sets no quantity and returns a single Item.
        /// With checkNull set, an unknown kind or a result equal to Item.NullItem throws; otherwise
        /// an unknown kind is logged and Item.NullItem is returned.
        /// </summary>
        public static Item SpawnItem(string[] arg, bool checkNull) {
            Blob blob = BlobAllocator.Blob(true);
            switch(arg[1]) {
            case "item":
                blob.SetString("code", arg[2]);
                break;
            case "tilePlacer":
                blob.SetString("kind", "dornenor.item.Placer");
                blob.SetString("tile", arg[2]);
                break;
            case "plant":
                blob.SetString("kind", "dornenor.item.Seed");
                blob.SetString("plant", arg[2]);
                break;
            case "recipe":
                blob.SetString("kind", "dornenor.item.Recipe");
                blob.SetString("recipe", arg[2]);
                break;
            case "clothing":
                blob.SetString("kind", "dornenor.item.Clothing");
                blob.SetString("accessory", arg[2]);
                break;
            default:
                if(checkNull) {
                    throw new Exception("Tried to spawn a NullItem. Invalid item kind: " + arg[1]);
                }
                Logger.WriteLine("Invalid item kind: " + arg[1]);
                return Item.NullItem;
            }
            Item result = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);
            if(checkNull && result.Equals(Item.NullItem)) {
                throw new Exception("Tried to spawn a NullItem. See Console for an error message.");
            }
            return result;
        }
    }
}
