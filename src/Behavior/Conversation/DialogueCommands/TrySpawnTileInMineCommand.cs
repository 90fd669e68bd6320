/*
 * Asks the speaker's village to spawn tile bits[1] in the mine, trying up to 10 times. The
 * dialogue restarts at bits[2] only when all attempts fail. Verify checks the tile code against
 * the tile database and the node name.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Tiles;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class TrySpawnTileInMineCommand : IDialogueCommandBuilder
    {
        public string Kind
        {
            get
            {
                return "trySpawnTileInMine";
            }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            // The first success ends the command, so at most 10 spawn calls are made.
            for (int i = 0; i < 10; i++)
            {
                if(api.Speaker.GetVillage().TrySpawnTileInMine(bits[1]))
                {
                    yield break;
                }
            }
            
            // Reached only after ten failed attempts.
            api.RestartDialog(bits[2]);
        }
        
        public void Verify(string[] bits, Dialogue dialogue)
        {
            if (bits.Length < 3)
            {
                throw new Exception("Incorrect number of arguments for changeVillagerDefinition. Needs: Tile, failureNode.");
            }

            TileConfiguration _;
            if (!GameContext.TileDatabase.TryGetTileConfiguration(bits[1], out _))
            {
                throw new Exception("Unable to find tile for first argument. Was: " + bits[1]);
            }

            if (!dialogue.NodeExists(bits[2]))
            {
                throw new Exception("Unable to find the dialogue node: " + bits[2]);
            }
        }
    }
}
