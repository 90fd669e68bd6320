/*
 * Dialogue commands that test a village's totems and let a script react to the result. Some write
 * 1 or 0, a bool, or a name and a price into dialogue variables; others jump to a target node
 * through RestartDialog. Each Verify checks the argument count and, for most commands, that the
 * target node exists and that the totem code resolves in the totem or tile database. Some commands
 * read the speaker's village and others read the server's village director. Execute bodies are
 * iterators, so their work happens only when the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Items.Pricing;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    /// <summary>
    /// Writes 1 to the variable when the speaker's village has a valid totem of the given code, and
    /// 0 otherwise; the totem that is found is discarded.
    /// </summary>
    public class LoadTotemExistenceCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadTotemExistence"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var code = bits[1];
            var variable = bits[2];
            Totem dummy;
            if (api.Speaker.GetVillage().TryGetValidTotemOfType(code, out dummy)) {
                api.SetDialogueVariable(variable, new Yarn.Value(1));
            } else {
                api.SetDialogueVariable(variable, new Yarn.Value(0));
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadTotemExistence. Needs: totemCode, variable.");
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code);
        }
    }

    /// <summary>
    /// Gives the same 1 or 0 output as loadTotemExistence, but the test is HasTotemOfType instead
    /// of a valid-totem lookup.
    /// </summary>
    public class LoadTotemPlacedCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadTotemPlaced"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var code = bits[1];
            var variable = bits[2];
            if (api.Speaker.GetVillage().HasTotemOfType(code)) {
                api.SetDialogueVariable(variable, new Yarn.Value(1));
            } else {
                api.SetDialogueVariable(variable, new Yarn.Value(0));
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadTotemPlaced. Needs: totemCode, variable.");
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code);
        }
    }

    /// <summary>
    /// Jumps to the target node when the server village has a valid totem of the code; otherwise
    /// the dialogue goes on past the command. Argument 1 is the totem code and argument 2 the node,
    /// although Execute reads them in the reverse order.
    /// </summary>
    public class BranchValidStructureExistsCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchValidStructureExists"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[2];
            var structureType = bits[1];

            if (ServerContext.VillageDirector.Village.HasValidTotemOfType(structureType)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchValidStructureExists. Needs: totemCode, targetNode.");
            }
            var node = bits[2];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
        }
    }

    /// <summary>
    /// Writes the result of the validity test as a Yarn bool instead of 1 or 0. Only this command
    /// passes the extra true argument to SetDialogueVariable, and only its Verify requires the
    /// variable argument to start with $.
    /// </summary>
    public class LoadIfValidStructureExistsCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadIfValidStructureExists"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var structureType = bits[1];

            api.SetDialogueVariable(bits[2], new Yarn.Value(ServerContext.VillageDirector.Village.HasValidTotemOfType(structureType)), true);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchValidStructureExists. Needs: totemCode, variable.");
            }
            var variable = bits[2];
            if (!variable.StartsWith("$")) {
                throw new Exception("The second argument must be a variable (Starts with $). Was: " + variable);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
        }
    }

    /// <summary>
    /// The inverse of branchValidStructureExists: it jumps when the server village has no valid
    /// totem of the code.
    /// </summary>
    public class BranchValidStructureDoesNotExistCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchValidStructureDoesNotExist"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[2];
            var structureType = bits[1];

            if (!ServerContext.VillageDirector.Village.HasValidTotemOfType(structureType)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchValidStructureDoesNotExist. Needs: totemCode, targetNode.");
            }
            var node = bits[2];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
        }
    }

    /// <summary>
    /// Branches on tier: with bits "cmd", code, "2", node, it jumps to the node only if
    /// TryGetValidTotemThatMeetsTier succeeds for that code with tier 2.
    /// </summary>
    public class BranchValidStructureExistsWithTierCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchValidStructureExistsWithTier"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[3];
            var structureType = bits[1];
            // int.Parse throws on a tier that is not an integer; Verify rejects that case before
            // the dialogue runs.
            var tier = int.Parse(bits[2]);

            Totem dummy;
            if (ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(structureType, tier, out dummy)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for branchValidStructureExistsWithTier. Needs: totemCode, tierNumber, targetNode.");
            }
            var node = bits[3];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
            int val;
            if (!int.TryParse(bits[2], out val)) {
                throw new Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
            }
        }
    }

    /// <summary>
    /// The negation of the tier branch: it jumps when no valid totem of the code meets the tier,
    /// which includes having no such totem at all.
    /// </summary>
    public class branchValidStructureDoesNotExistsWithTierCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchValidStructureDoesNotExistsWithTier"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[3];
            var structureType = bits[1];
            var tier = int.Parse(bits[2]);

            Totem dummy;
            if (!ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(structureType, tier, out dummy)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for branchValidStructureDoesNotExistWithTier. Needs: totemCode, tierNumber, targetNode.");
            }
            var node = bits[3];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
            int val;
            if (!int.TryParse(bits[2], out val)) {
                throw new Exception("Unable to parse the second argument as an int. Was: " + bits[2]);
            }
        }
    }

    

    /// <summary>
    /// Branches when HasBuildingExisted reports the code for the speaker's village. It reads the
    /// speaker's village, unlike the structure-branch commands above, which read the server
    /// village.
    /// </summary>
    public class BranchBuildingHasExistedCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchBuildingHasExisted"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[2];
            var totemCode = bits[1];
            if (api.Speaker.GetVillage().HasBuildingExisted(totemCode)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchBuildingHasExisted. Needs: totemCode, targetNode.");
            }
            var node = bits[2];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TotemDatabase.GetTotemConfiguration(code); // throws if invalid.
        }
    }

    /// <summary>
    /// Takes the totem requested by the village's active arrival quest. When there is no such
    /// totem, when the player carries its item, or when the village has a totem of that type, the
    /// dialogue goes on. Otherwise the totem code goes into argument 1's variable and the dialogue
    /// restarts at argument 2.
    /// </summary>
    public class BranchAndLoadMissingArrivalQuestTotemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchAndLoadMissingArrivalQuestTotem"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var arrivalTotem = api.Speaker.GetVillage().ActiveVillagerArrivalQuest;
            // A null or empty quest code ends the command before bits is indexed at all.
            if (arrivalTotem.IsNullOrEmpty()) {
                yield break;
            }
            var target = bits[2];
            // The tile mapped to the totem supplies the item code for the inventory test.
            var itemCode = GameContext.TileDatabase.GetTileForTotem(arrivalTotem).Code;
            if (!api.PlayerEntity.Inventory.HasItemWithCode(itemCode) && !api.Speaker.GetVillage().HasTotemOfType(arrivalTotem)) {
                var variable = bits[1];
                api.SetDialogueVariable(variable, new Yarn.Value(arrivalTotem));
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for branchAndLoadMissingArrivalQuestTotem. Needs: variable, targetNode.");
            }
            var node = bits[2];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
        }
    }

    /// <summary>
    /// Argument 3 chooses the test. With true, the command branches when the village lacks a valid
    /// totem of the code. With false, it branches only when the player has none of the item, the
    /// village has no totem of the type, valid or not, and the player's unclaimed mail does not
    /// contain the item.
    /// </summary>
    public class BranchMissingTotemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchMissingTotem"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[2];
            var totem = bits[1];
            // bool.Parse accepts "true" or "false" in any letter case and throws on anything else;
            // Verify rejects other text in advance.
            var needsToBeValid = bool.Parse(bits[3]);
            var conf = GameContext.TileDatabase.GetTileForTotem(totem);
            // The placer item built from the tile is consulted only by the mail check in the false
            // branch.
            var item = TilePlacerItemBuilder.FromMaterial(conf);
            if (needsToBeValid) {
                if (!api.Speaker.GetVillage().HasValidTotemOfType(totem)) {
                    api.RestartDialog(target);
                    yield break;
                }
            } else {
                if (
                    !api.PlayerEntity.Inventory.HasItemWithCode(conf.Code) &&
                    !api.Speaker.GetVillage().HasTotemOfType(totem) &&
                    !api.Speaker.GetFacade().DoesUnclaimedMailItemsContainItem(api.PlayerEntity.PlayerEntityLogic.Uid(), item)
                ) {
                    api.RestartDialog(target);
                    yield break;
                }
            }
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for branchMissingTotem. Needs: totemCode, targetNode, needsToBeValid.");
            }
            var node = bits[2];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var code = bits[1];
            GameContext.TileDatabase.GetTileForTotem(code); // throws if invalid.
            bool val;
            if (!bool.TryParse(bits[3], out val)) {
                throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
            }
        }
    }

    /// <summary>
    /// Branches when the speaker's village does not have the required number of valid totems of the
    /// code. Argument 2 is the count, and Verify requires it to be a positive integer.
    /// </summary>
    public class BranchMissingValidTotemCountCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchMissingValidTotemCount"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[3];
            var totem = bits[1];
            var count = int.Parse(bits[2]);
           
            if (!api.Speaker.GetVillage().HasNumberOfValidTotemsOfType(totem, count)) {
                api.RestartDialog(target);
            }
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 4) {
                throw new Exception("Incorrect number of arguments for branchMissingValidTotemCount. Needs: totemCode, totemNumber, targetNode.");
            }
            var node = bits[3];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            var totem = bits[1];
            GameContext.TileDatabase.GetTileForTotem(totem); // throws if invalid.
            int count;
            if (!int.TryParse(bits[2], out count)) {
                throw new Exception("Unable to parse second argument as int. Was: " + bits[2]);
            }
            if (count <= 0) {
                throw new Exception("Number of required totems must be greater than zero. Was: " + count);
            }
        }
    }

    /// <summary>
    /// Asks the speaker's village for its highest-priority missing totem, given the player's
    /// inventory. When there is none the command ends. Otherwise it stores the totem's name,
    /// computes a price, stores it, and restarts at argument 4.
    /// </summary>
    public class BranchAndLoadMissingCriticalTotemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchAndLoadMissingCriticalTotem"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var target = bits[4];
            var missingCritical = api.Speaker.GetVillage().GetHighestPriorityMissingTotem(api.PlayerEntity.Inventory);
            Logger.WriteLine(missingCritical);
            if (missingCritical == null) { yield break; } // all critical totems placed don't need to branch or load any variables
            var nameVariable = bits[1];
            api.SetDialogueVariable(nameVariable, new Yarn.Value(missingCritical));
            // A temporary blob describes a placer item for the tile. It is released with
            // Blob.Deallocate as soon as SpawnItem returns, so allocation and release stay paired
            // in this method.
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "dornenor.item.Placer");
            blob.SetString("tile", missingCritical);

            Item item;
            item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);

            var priceVariable = bits[2];
            int amount;
            // A pricing failure is logged and the base price falls back to 1, so the price
            // variable is still set and the branch still happens.
            try {
                amount = api.Speaker.GetFacade().GetItemBuyPrice(api.PlayerEntity.PlayerEntityLogic, item);
            } catch (Exception e) {
                Logger.LogException(e);
                amount = 1; //We don't know how much the tile costs if the ServerContext is bugged.
            }

            var premium = bits[3];
            // The base price is multiplied by the premium argument and then reduced to four
            // significant leading digits; for example, a price of 120 with premium 1.5 gives 180
            // before that step.
            var newVal = amount * float.Parse(premium);
            amount = PricingManager.ConvertToFourSigLeadingDigits(newVal);
            api.SetDialogueVariable(priceVariable, new Yarn.Value(amount));

            api.RestartDialog(target);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 5) {
                throw new Exception("Incorrect number of arguments for branchAndLoadMissingCriticalTotem. Needs: nameVariable, priceVariable, premiumMultiplier, targetNode.");
            }
            var node = bits[4];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            float val;
            if (!float.TryParse(bits[3], out val)) {
                throw new Exception("Unable to parse the third argument as a float. Was: " + bits[3]);
            }
        }
    }

    /// <summary>
    /// Uses the same pricing path as branchAndLoadMissingCriticalTotem, but for a totem named in
    /// argument 1. If the village has any totem of that code, or the player carries its item,
    /// nothing happens. Otherwise the name, the price and the branch follow, with every argument
    /// shifted up by one.
    /// </summary>
    public class BranchAndLoadMissingTotemCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "branchAndLoadMissingTotem"; }
        }
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            var code = bits[1];
            var itemCode = GameContext.TileDatabase.GetTileForTotem(code).Code;
            if (
                api.Speaker.GetVillage().HasTotemOfType(code) ||
                api.PlayerEntity.Inventory.HasItemWithCode(itemCode)
            ) {
                yield break;
            }

            var nameVariable = bits[2];
            api.SetDialogueVariable(nameVariable, new Yarn.Value(code));
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", "dornenor.item.Placer");
            // Unlike the critical-totem command, this blob's tile field is the tile's item code,
            // not the totem code.
            blob.SetString("tile", itemCode);

            Item item;
            item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);

            var priceVariable = bits[3];
            int amount;
            try {
                amount = api.Speaker.GetFacade().GetItemBuyPrice(api.PlayerEntity.PlayerEntityLogic, item);
            } catch (Exception e) {
                Logger.LogException(e);
                amount = 1; //We don't know how much the tile costs if the ServerContext is bugged.
            }

            var premium = bits[4];
            var newVal = amount * float.Parse(premium);
            amount = PricingManager.ConvertToFourSigLeadingDigits(newVal);
            api.SetDialogueVariable(priceVariable, new Yarn.Value(amount));

            api.RestartDialog(bits[5]);
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 6) {
                throw new Exception("Incorrect number of arguments for branchAndLoadMissingCriticalTotem. Needs: totem, nameVariable, priceVariable, premiumMultiplier, targetNode.");
            }
            // Verify checks the code against the totem database, while Execute resolves it through
            // the tile database.
            GameContext.TotemDatabase.GetTotemConfiguration(bits[1]);
            var node = bits[5];
            if (!dialogue.NodeExists(node)) {
                throw new Exception("Unable to find the dialogue node: " + node);
            }
            float val;
            if (!float.TryParse(bits[4], out val)) {
                throw new Exception("Unable to parse the third argument as a float. Was: " + bits[4]);
            }
        }
    }
}
