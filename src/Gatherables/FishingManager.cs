/*
 * Queues fishing commands per player and moves them between peers as packets. AddFishingCommand
 * and Handle fill a player's queue, PollFishingCommand takes one command out, and SendPackets
 * drains the queues of every player with a viewport into FishingCommand packets. Polling and
 * sending take from the same queues, so a command is consumed by whichever reaches it first.
 * FishingData converts a command and its optional data blob to and from a blob.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Data;
using Dornenor.Logic;

namespace Dornenor.Gatherables
{
    public sealed class FishingManager
    {
        public enum FishingCommand
        {
            None,
            Begin,
            Show,
            Hide
        }

        /// <summary>
        /// Gives the text form of a command for blobs. Parse also accepts lower-case names and
        /// treats an empty string as None, while any other text throws.
        /// </summary>
        private static class FishingCommandHelper
        {
            public static string ToString(FishingCommand command)
            {
                switch (command)
                {
                    case FishingCommand.None: return "None";
                    case FishingCommand.Begin: return "Begin";
                    case FishingCommand.Show: return "Show";
                    case FishingCommand.Hide: return "Hide";
                    default: throw new ArgumentOutOfRangeException("command");
                }
            }

            public static FishingCommand Parse(string command)
            {
                switch (command)
                {
                    case "None": return FishingCommand.None;
                    case "Begin": return FishingCommand.Begin;
                    case "Show": return FishingCommand.Show;
                    case "Hide": return FishingCommand.Hide;
                    case "": case "none": return FishingCommand.None;
                    case "begin": return FishingCommand.Begin;
                    case "show": return FishingCommand.Show;
                    case "hide": return FishingCommand.Hide;
                    default: throw new ArgumentOutOfRangeException("command");
                }
            }
        }

        public struct FishingData
        {
            public FishingCommand Command;
            public Blob Data;

            /// <summary>
            /// hasData tells Restore whether the "data" sub-blob is meaningful, since a reused blob
            /// may still hold one from an earlier command.
            /// </summary>
            public void Store(Blob blob)
            {
                blob.SetString("command", FishingCommandHelper.ToString(Command));
                blob.SetBool("hasData", Data != null);
                if (Data != null) blob.FetchBlob("data").MergeFrom(Data, false);
            }

            /// <summary>
            /// Data becomes a newly allocated blob copied from "data" only when hasData is true;
            /// otherwise it is null.
            /// </summary>
            public void Restore(Blob blob)
            {
                Command = FishingCommandHelper.Parse(blob.GetString("command"));
                Data = null;
                if (!blob.GetBool("hasData")) return;
                Data = BlobAllocator.Blob(true);
                Data.MergeFrom(blob.FetchBlob("data"), false);
            }
        }

        /// <summary>
        /// Queues are created on first use with capacity 2 and stay in the map after they empty.
        /// </summary>
        private readonly EntityIdMap<Queue<FishingData>> _fishingCommands = new EntityIdMap<Queue<FishingData>>();

        public void AddFishingCommand(EntityId player, FishingData command)
        {
            Queue<FishingData> commands;
            if (!_fishingCommands.TryGetValue(player, out commands))
            {
                commands = new Queue<FishingData>(2);
                _fishingCommands.Add(player, commands);
            }
            commands.Enqueue(command);
        }

        /// <summary>
        /// Returns false with a default command when the player has no queue or it is empty;
        /// otherwise it dequeues the oldest command.
        /// </summary>
        public bool PollFishingCommand(EntityId player, out FishingData command)
        {
            Queue<FishingData> commands;
            if (_fishingCommands.Count <= 0 || !_fishingCommands.TryGetValue(player, out commands) || commands.Count <= 0)
            {
                command = default(FishingData);
                return false;
            }

            command = commands.Dequeue();
            return true;
        }

        /// <summary>
        /// One blob is allocated lazily and reused for all players and commands. playerId is set
        /// per player, each Store overwrites the command fields, and one packet is sent per queued
        /// command. Viewports without a player id are skipped, and the blob is deallocated once at
        /// the end.
        /// </summary>
        public void SendPackets(List<ClientViewport> viewports)
        {
            if (_fishingCommands.Count <= 0)
                return;

            Blob blob = null;

            foreach (var viewport in viewports)
            {
                EntityId playerId;
                if (!viewport.TryGetPlayerId(out playerId)) continue;

                Queue<FishingData> commands;
                if (!_fishingCommands.TryGetValue(playerId, out commands) || commands.Count <= 0)
                {
                    continue;
                }

                if (blob == null) blob = BlobAllocator.Blob(true);

                blob.SetLong("playerId", playerId.Id);

                while (commands.Count > 0)
                {
                    commands.Dequeue().Store(blob);
                    viewport.SendPacket(
                        Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.FishingCommand, blob, (Blob)null, true));
                }

            }

            if (blob != null) Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Rebuilds a FishingData from the packet blob and queues it under the player id stored in
        /// that blob.
        /// </summary>
        public void Handle(DataPacket dataPacket)
        {
            var data = new FishingData();
            data.Restore(dataPacket.Blob);
            AddFishingCommand(new EntityId(dataPacket.Blob.GetLong("playerId")), data);
        }
    }
}
