/*
 * Groups dialogue commands that move villagers or the player by magic teleport, direct teleport or
 * marker placement, plus one that bumps the village's gatherables. Each class reports its command
 * name through Kind, validates its text arguments in Verify and acts in an Execute iterator that
 * yields no timesteps, so the work runs on the first enumeration step. Branching goes through
 * api.RestartDialog. The commands named Failed jump to the given node when the move fails. Those
 * named Success jump only when it succeeds, and otherwise leave the dialogue where it is.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.TileStates;
using Dornenor.WorldGen.Structures;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    /// <summary>
    /// Magic-teleports the speaker into offmap template bits[1], passing the setReturnLocation flag
    /// from bits[2]. Failure restarts the dialogue at bits[4], and the staying-still flag from
    /// bits[3] is applied either way.
    /// </summary>
    public class BranchMagicTeleportVillagerFailedCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchMagicTeleportVillagerFailed";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var templateCode = bits[1];
            var setReturnLocation = bool.Parse(bits[2]);
            if (!MagicTeleportComponent.TryMagicTeleport(api.GetFacade().GetWorldGenInfo(), api.Speaker.Entity(), templateCode, setReturnLocation, null, null, null, true))
            {
                api.RestartDialog(bits[4]);
            }
            // Also reached after the failure branch, because nothing returns after RestartDialog.
            api.Speaker.SetStayingStill(bool.Parse(bits[3]));
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for branchMagicTeleportFailed. Needs: offmapTemplateCode, setReturnLocation, setStayingStill, branchNode.");
            }
            bool _;
            if (!bool.TryParse(bits[2], out _))
            {
                throw new Exception("Unable to parse the second argument as a bool. Was: " + bits[2]);
            }
            if (!bool.TryParse(bits[3], out _))
            {
                throw new Exception("Unable to parse the third argument as a bool. Was: " + bits[3]);
            }
            if (!dialogue.NodeExists(bits[4]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[4]);
            }
        }
    }

    /// <summary>
    /// Returns the speaking villager from a magic teleport. The fallback position is chosen in a
    /// fixed order: a valid airship landing totem, then the player's home totem, then the position
    /// of a hard-coded villager, and otherwise the origin.
    /// </summary>
    public class BranchMagicTryVillagerOnlyReturnCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchMagicTryVillagerOnlyReturn";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // Stays Zero only when all three lookups fail.
            var backupReturnPosition = Vector3D.Zero;
            Totem totem;
            // There are no braces, so the first else below belongs to the home check and the
            // second to this landing check. Whichever totem is found, its location becomes the
            // fallback.
            if (!ServerContext.VillageDirector.Village.TryGetValidAirshipLanding(out totem)) 
                if(!ServerContext.VillageDirector.Village.TryGetValidPlayerHome(api.PlayerEntity.PlayerEntityLogic.Uid(), out totem))
                {
                    Villager farm_fan;
                    // Last resort: the current physics position of a villager fixed by code, if
                    // that villager is in the village.
                    if(ServerContext.VillageDirector.Village.TryGetVillagerByCode("dornenor.village.character.FarmFan", out farm_fan))
                    {
                        backupReturnPosition = farm_fan.Entity().Physics.Position;
                    }
                }
                else
                    backupReturnPosition = totem.Location().ToVector3D();

            else
                backupReturnPosition = totem.Location().ToVector3D();
            // On failure the dialogue restarts at bits[2]; the staying-still flag from bits[1] is
            // applied in both cases.
            if (!MagicTeleportComponent.TryReturn(api.Speaker.Entity(), backupReturnPosition, true))
            {
                api.RestartDialog(bits[2]);
            }
            api.Speaker.SetStayingStill(bool.Parse(bits[1]));
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for branchMagicTryVillagerOnlyReturn. Needs: setStayingStill, branchNode.");
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
            bool _;
            if (!bool.TryParse(bits[1], out _))
            {
                throw new Exception("Unable to parse the first argument as a bool. Was: " + bits[1]);
            }
        }
    }

    /// <summary>
    /// Teleports the speaker to the quest location of offmap template bits[1], raised by the
    /// default spawn offset. A missing template or a refused teleport branches to bits[2].
    /// </summary>
    public class BranchTeleportVillagerToQuestFailedCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchTeleportVillagerToQuestFailed";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // Starts true so that both a missing template and a refused teleport reach the branch
            // below.
            var failed = true;
            var templateCode = bits[1];
            OffmapTemplate template;
            if (ServerContext.StructureDatabase.TryGetOffmapTemplate(templateCode, out template))
            {
                // Only Y is raised: a quest location (x, y, z) becomes (x, y + DefaultSpawnOffset,
                // z).
                var position = template.GetQuestLocation(api.GetFacade().GetWorldGenInfo()).ToVector3D() + new Vector3D(0, Constants.DefaultSpawnOffset, 0);
                if (api.Speaker.Entity().VillagerEntityLogic.Teleport(position))
                {
                    failed = false;
                }
            }
            if (failed)
            {
                api.RestartDialog(bits[2]);
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            // Verify checks only the count and the node; an unknown template code is caught at run
            // time, where it takes the failure branch.
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for branchTeleportVillagerToQuestFailed. Needs: offmapTemplateCode, branchNode.");
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }

    /// <summary>
    /// Teleports the player next to villager bits[1] and jumps to bits[2] only when the teleport
    /// succeeds. If the villager is missing or the teleport fails, the dialogue goes on unchanged.
    /// </summary>
    public class BranchTeleportPlayerToVillagerSuccess : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchTeleportPlayerToVillagerSuccess";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager))
            {
                var position = villager.Entity().FeetLocation();
                // The sphere sample is scaled by 3 to spread the target around the villager. Y is
                // then fixed at 1, so the player lands one unit above the villager's feet rather
                // than at a random height.
                var randomOffset = GameContext.RandomSource.NextVector3DInSphere() * 3;
                randomOffset.Y = 1;
                if (api.PlayerEntity.Physics.Teleport(position + randomOffset))
                {
                    api.RestartDialog(bits[2]);
                }
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for changeVillagerDefinition. Needs: villagerCode, successNode");
            }
            VillagerDefinition _;
            if (ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }

    /// <summary>
    /// Same placement as the player command above with the roles swapped: villager bits[1] is moved
    /// next to the speaker, and success jumps to bits[2].
    /// </summary>
    public class BranchTeleportVillagerToSpeakerSuccess : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchTeleportVillagerToSpeakerSuccess";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager))
            {
                // Aims at the speaker's feet, using the same sphere offset with Y fixed at 1.
                var position = api.Speaker.Entity().FeetLocation();
                var randomOffset = GameContext.RandomSource.NextVector3DInSphere() * 3;
                randomOffset.Y = 1;
                if (villager.EntityLogic.Teleport(position + randomOffset))
                {
                    api.RestartDialog(bits[2]);
                }
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for changeVillagerDefinition. Needs: villagerCode, successNode");
            }
            VillagerDefinition _;
            if (ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }

    /// <summary>
    /// Moves the speaker to the QuestLocation marker of structure bits[1] and jumps to bits[2] on
    /// success.
    /// </summary>
    public class BranchTeleportSpeakerToMarkerSuccess : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchTeleportSpeakerToMarkerSuccess";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // "as" gives null for speakers that are not a Villager, and the command then ends with
            // nothing done.
            var speaker = api.Speaker as Villager;
            if (speaker == null) yield break;
            if (api.Speaker.GetVillage().TeleportVillagerToMarker(speaker, bits[1], StructureTemplate.Marker.QuestLocation))
            {
                api.RestartDialog(bits[2]);
            }
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for branchTeleportSpeakerToMarkerSuccess. Needs: offmap, marker, successNode");
            }
            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }

    /// <summary>
    /// Sends a villager fixed by code to the quest location of a fixed structure. The failure node
    /// in bits[1] is used only when that villager is not found in the speaker's village.
    /// </summary>
    public class SendLeifAwayDialogueCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "sendLeifAway";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager leif;
            if (api.Speaker.GetVillage().TryGetVillagerByCode("dornenor.village.character.Leif", out leif))
            {
                // The freezing steps run only for a villager that is not already staying still, so
                // repeating the command does not repeat them; the teleport below runs every time.
                if (!leif.StayingStill)
                {
                    // Coroutines are reset and movement stopped before the night-teleport refusal
                    // and staying-still flag are set. The villager's quests are then expired.
                    leif.ForceResetCoroutines();
                    leif.Stop();
                    leif.SetRefuseNightTeleport();
                    leif.SetStayingStill(true);
                    api.Speaker.GetVillage().ExpireQuestsInvolvingVillager(leif);
                }
                
                // The result is ignored, so a failed marker teleport does not branch.
                api.Speaker.GetVillage().TeleportVillagerToMarker(leif, "dornenor.structure.island.TreetopVillage", StructureTemplate.Marker.QuestLocation);
            }
            else
            {
                api.RestartDialog(bits[1]);
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 2)
            {
                throw new Exception("Incorrect number of arguments for sendLeifAway. Needs: failureNode");
            }
            if (!dialogue.NodeExists(bits[1]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[1]);
            }
        }
    }

    /// <summary>
    /// Moves villager bits[1] to marker bits[3] of structure bits[2] and jumps to bits[4] on
    /// success. An unknown villager or a failed move leaves the dialogue unchanged.
    /// </summary>
    public class BranchTeleportVillagerToMarkerSuccess : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "branchTeleportVillagerToMarkerSuccess";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            Villager villager;
            if (api.Speaker.GetVillage().TryGetVillagerByCode(bits[1], out villager))
            {
                // Enum.Parse here ignores case, as Verify's TryParse does, so text that passes
                // Verify also parses here.
                var marker = (StructureTemplate.Marker)Enum.Parse(typeof(StructureTemplate.Marker), bits[3], true);
                if (api.Speaker.GetVillage().TeleportVillagerToMarker(villager, bits[2], marker))
                {
                    api.RestartDialog(bits[4]);
                }
            }
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 5)
            {
                throw new Exception("Incorrect number of arguments for branchTeleportVillagerToMarkerSuccess. Needs: villagerCode, structureTemplate, marker, successNode");
            }
            VillagerDefinition _;
            if (ServerContext.VillagerDefinitionDatabase != null && !ServerContext.VillagerDefinitionDatabase.TryGet(bits[1], out _))
            {
                throw new Exception("Unable to find a villager with the code: " + bits[1]);
            }
            StructureTemplate.Marker markerValue;
            if (!Enum.TryParse(bits[3], true, out markerValue))
            {
                throw new Exception("Unable to parse " + bits[3] + " as a structure template marker.");
            }
            if (!dialogue.NodeExists(bits[4]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[4]);
            }
        }
    }

    /// <summary>
    /// Bumps the gatherables of the director's village, not the speaker's village. It takes no
    /// arguments, so Verify has nothing to check.
    /// </summary>
    public class BumpGatherablesCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "bumpGatherables";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            ServerContext.VillageDirector.Village.BumpGatherables();
            yield break;
        }

        public void Verify(string[] bits, Dialogue dialogue)
        {
        }
    }
}
