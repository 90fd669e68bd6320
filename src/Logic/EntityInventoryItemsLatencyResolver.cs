/*
 * Keeps a client-side inventory predicted ahead of the server. Each new command is queued and
 * applied to the local copy at once, while a private EntityInventoryItems mirrors the last server
 * state. Update copies changed server slots into the mirror and drops queued commands whose id is
 * at or below the server's command id. When anything changed, it rebuilds the local slots from the
 * mirror and replays the remaining queued commands in order. GetNextCommandId supplies the
 * increasing ids those commands carry.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;

namespace Dornenor.Logic {

	public class EntityInventoryItemsLatencyResolver {

		private int _commandId;
		private readonly EntityInventoryItems _clientItems;
		private EntityId _entityId = EntityId.NullEntityId;
		private readonly EntityInventoryItems _serverItems = new EntityInventoryItems();

		private readonly Queue<Blob> _commands = new Queue<Blob>();

		public EntityInventoryItemsLatencyResolver(EntityInventoryItems local) {
			_clientItems = local;
		}

		public int GetNextCommandId() {
			// Pre-increment, so the first id issued is one above the seed, which is reset from the
			// server's id whenever the entity changes.
			return ++_commandId;
		}

		public void Update(EntityId entityId, IEntityInventoryItems compareTo) {
			if(compareTo == null) throw new System.NullReferenceException("compareTo");
			if(_serverItems == null) throw new System.NullReferenceException("_serverItems");
			if(_serverItems.Slots == null) throw new System.NullReferenceException("_serverItems.Slots");
			// Switching to another entity restarts numbering from that entity's server command id
			// and discards the queue.
			if(entityId != _entityId) {
				_commandId = compareTo.CommandId;
				if(_commands.Count > 0) {
					_commands.Clear();
				}
				_entityId = entityId;
			}
			bool dirty = false;

			for(int i = 0; i < _serverItems.Slots.Length; i++) {
				ItemStack itemStack = compareTo.GetItemStack(i);
				if(!_serverItems.Slots[i].Equals(itemStack)) {
					_serverItems.Slots[i] = itemStack.Clone(_serverItems.Slots[i]);
					_serverItems.NeedsStorage();
					dirty = true;
				}
			}
			if(compareTo.CommandId != _serverItems.CommandId) {
				dirty = true;
				while(_commands.Count > 0) {
					Blob blob = _commands.Peek();
					// Assumes the queue is in id order. With a server id of 5 and queued ids 4, 5,
					// 6, the blobs for 4 and 5 are deallocated and 6 stays.
					if(blob.GetLong("commandId") > compareTo.CommandId) {
						break;
					}
					Blob data = _commands.Dequeue();
					Blob.Deallocate(ref data);
				}
			}

			// The local copy is overwritten with server state and the still-unconfirmed commands
			// are replayed on top, so predictions the server has not yet confirmed survive each
			// server update.
			if(dirty) {
				for(int i = 0; i < _serverItems.Slots.Length; i++) {
					_clientItems.Slots[i] = _serverItems.Slots[i].Clone(_clientItems.Slots[i]);
					_clientItems.NeedsStorage();
				}
				foreach(Blob blob in _commands) {
					ApplyCommand(_clientItems, blob);
				}
			}
		}

		public void AddCommand(Blob cmd) {
			_commands.Enqueue(cmd);
			// Applied immediately for responsiveness, and kept queued for replay until a server
			// command id at or above its own arrives.
			ApplyCommand(_clientItems, cmd);
		}

		private void ApplyCommand(EntityInventoryItems local, Blob blob) {
			string action = blob.GetString("action");
			int commandId = (int)blob.GetLong("commandId");
			switch(action) {
				case "swapOrCombineItems": {
					int from = (int)blob.GetLong("from");
					int to = (int)blob.GetLong("to");
					double mult = blob.GetDouble("multiplier");
					// The "count" entry is passed as the rightClicks argument, so any positive
					// value moves a single item.
					var count = (int)blob.GetLong("count", 0);
					local.SwapOrCombineItems(from, to, mult, count, commandId);
					break;
				}
				case "dropItem": {
					var index = (int)blob.GetLong("index");
					// The quantity defaults to the slot's current count, which drops the whole
					// stack. Actions the switch does not list are ignored.
					var count = (int)blob.GetLong("quantity", _clientItems.GetItemStack(index).Count);
					bool _;
					_clientItems.DropItem(index, count, commandId, out _);
					break;
				}
				case "hotSwapRow": {
					var row = (int)blob.GetLong("row");
					local.HotSwapRow(row, commandId);
					break;
				}
				case "cycleRows": {
					var dir = (int)blob.GetLong("dir");
					local.CycleRows(dir, commandId);
					break;
				}
			}
		}
	}
}
