/*
 * Keeps an entity's inventory as a fixed array of item stacks, with hotbar lookups and mutation
 * commands for swapping or combining, row swapping, row cycling and dropping. Each mutation
 * records the caller's command id unless it is -1, and most mark the slots for storage. Store
 * writes only when marked: it bumps a revision and groups slots into sub-blobs of ten. Restore
 * reloads only when the blob's revision differs from the held one, and it accepts both that
 * batched layout and an older flat layout. The stored command id is what
 * EntityInventoryItemsLatencyResolver compares to decide which queued commands the server has
 * applied.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Logic {
	public class EntityInventoryItems : IEntityInventoryItems {

		/// <summary>
		/// The first Constants.InventoryHotbarSize entries are the ones the hotbar lookups reach,
		/// and the row operations below treat the array as consecutive rows of ten slots.
		/// </summary>
		public readonly ItemStack[] Slots = new ItemStack[Constants.InventorySize];
		private int _commandId;
		private long _revision = 0;
		/// <summary>
		/// Starts true so the first Store after construction writes every slot.
		/// </summary>
		private bool _needsStorage = true;

		public int CommandId { get { return this._commandId; } }

		public ItemStack GetItemStack(int index) {
			return Slots[index];
		}

		public ItemStack GetHotbarItemStack(int index) {
			// The index goes through Wrap with the hotbar size as bound, whereas GetItemStack
			// indexes the array directly and so needs an in-range index.
			return Slots[index.Wrap(0, Constants.InventoryHotbarSize)];
		}

		public Item GetHotbarItem(int index, out int count) {
			ItemStack stack = this.Slots[index.Wrap(0, Constants.InventoryHotbarSize)];
			count = stack.Count;
			return stack.Item;
		}

		/// <summary>
		/// Stores the inventory slots
		/// </summary>
		/// <param name="blob">Blob to write to</param>
		public void Store(Blob blob) {
			// Nothing is written if no mutation or NeedsStorage call happened since the last
			// write, and the revision moves only on an actual write, so Restore elsewhere sees a
			// new revision exactly when the content may have changed.
			if(_needsStorage) {
				_needsStorage = false;
				_revision++;
				blob.SetLong("revision", _revision);

				// NEW FORMAT - Store every slot in their own blobs
				Blob items = blob.FetchBlob("items");
				items.SetLong("commandId", CommandId);
				items.SetLong("version", 1);

				Blob storageBlob = null;
				int lastIndex = -1;
				for(int i = 0; i < Slots.Length; i++) {
					// Slot 23, for example, lands in batch "2" under key "3", then in its "item"
					// child.
					int batchNum = i / 10;
					if(lastIndex != batchNum) {
						lastIndex = batchNum;
						storageBlob = items.FetchBlob(IntegerStrings.ToString(batchNum));
					}
					if(!Slots[i].IsNull()) {
						Blob itemBlob = storageBlob
							.FetchBlob(IntegerStrings.ToString(i % 10))
							.FetchBlob("item");
						Slots[i].Store(itemBlob);
					}
					else {
						Blob existing;
						// An empty slot only overwrites an entry that already exists, so a slot
						// emptied since the last write replaces its stale data, while slots that
						// were never filled create no sub-blob.
						if(storageBlob.TryGetBlob(IntegerStrings.ToString(i % 10), out existing)) Slots[i].Store(existing.FetchBlob("item"));
					}
				}
			}
		}

		public void Restore(Blob blob) {
			// A blob without a revision reads as -1, which still differs from a fresh instance's 0
			// and therefore triggers a load.
			var revision = (int)blob.GetLong("revision", -1);
			if(revision != _revision) {
				_revision = revision;
				Blob items = blob.FetchBlob("items");
				// A missing command id reads as 0.
				_commandId = (int)items.GetLong("commandId", 0);
				// Back compatibility with old format of all inventory items stored in 1 blob
				if(items.GetLong("version", 0) == 0)
				{
					// A version of 0, or a missing version, means the flat layout, where each
					// slot's sub-blob sits directly under "items" keyed by its slot index.
					for(int i = 0; i < Slots.Length; i++)
					{
						try
						{
							Blob storage;
							if(items.TryGetBlob(IntegerStrings.ToString(i), out storage))
							{
								Blob itemBlob = storage.FetchBlob("item");
								// The slot's current item is passed along with the item blob to
								// SpawnItemOrReturnPlaceHolder, and the quantity comes from the
								// same item blob.
								this.Slots[i] = new ItemStack(GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(itemBlob, this.Slots[i].Item), (int)itemBlob.GetLong("quantity"));
							}
							else this.Slots[i] = new ItemStack();
						}
						catch(Exception ex)
						{
							// A slot that fails to load is logged and emptied, and the loop goes
							// on with the remaining slots.
							Logger.LogException(ex);
							this.Slots[i] = new ItemStack();
						}
					}
				}
				else
				{
					// Mirrors the batched layout written by Store: batch i / 10, key i % 10.
					Blob storageBlob = null;
					int lastIndex = -1;
					for(int i = 0; i < Slots.Length; i++)
					{
						try
						{
							int batchNum = i / 10;
							if(lastIndex != batchNum)
							{
								lastIndex = batchNum;
								storageBlob = items.FetchBlob(IntegerStrings.ToString(batchNum));
							}
							
							Blob itemStorage;
							if(storageBlob.TryGetBlob(IntegerStrings.ToString(i % 10), out itemStorage))
							{
								Blob itemBlob = itemStorage.FetchBlob("item");
								this.Slots[i] = new ItemStack(GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(itemBlob, this.Slots[i].Item), (int)itemBlob.GetLong("quantity"));
							}
							else this.Slots[i] = new ItemStack();
						}
						catch(Exception ex)
						{
							Logger.LogException(ex);
							this.Slots[i] = new ItemStack();
						}
					}
				}
			}
		}

		public void CancelCommand(int commandId) {
			// The id is taken, and storage requested, only for a real id (not -1) that differs
			// from the one already held.
			if(commandId != -1 && _commandId != commandId) {
				_commandId = commandId;
				_needsStorage = true;
			}
		}

		public void SwapOrCombineItems(
			int from,
			int to,
			double mult,
			int rightClicks,
			int commandId) {

			if(commandId != -1) {
				_commandId = commandId;
			}

			_needsStorage = true;
			from = from.Wrap(0, Slots.Length);
			to = to.Wrap(0, Slots.Length);

			// These checks throw before any slot is touched, so a stack with a null item, or a
			// non-empty stack without configuration, aborts the whole command.
			if(Slots == null) throw new NullReferenceException("Slots");
			if(Slots[from].Item == null) throw new NullReferenceException("Slots[from].Item");
			if(Slots[to].Item == null) throw new NullReferenceException("Slots[to].Item");
			if(!Slots[from].Item.Same(Item.NullItem) && Slots[from].Item.Configuration == null) throw new NullReferenceException("Slots[from].Item.Configuration");
			if(!Slots[to].Item.Same(Item.NullItem) && Slots[to].Item.Configuration == null) throw new NullReferenceException("Slots[to].Item.Configuration");

			if(from == to) {
				return;
			}

			if(Slots[from].Count == 0) {
				return;
			}

			// Example: 7 items with mult 0.5 gives ceil(3.5) = 4; any right click forces a count
			// of 1. The count is then limited by the stack size limit and by what the source
			// actually holds.
			var requestedCount = (int)Math.Ceiling(Slots[from].Count * mult);
			var count = rightClicks > 0 ? 1 : requestedCount;

			count = count.Clamp(0, Slots[from].Item.Configuration.StackSizeLimit);
			count = count.Clamp(0, Slots[from].Count);

			if(Slots[to].Item.Same(Slots[from].Item)) {
				// Only the room left in the target moves. With a limit of 10, a target holding 8
				// and a count of 4, 2 move and the source keeps the rest.
				var grow = count.Clamp(0, Slots[to].Item.Configuration.StackSizeLimit - Slots[to].Count);
				Slots[to].Count += grow;
				Slots[from].Count -= grow;
				return;
			}

			// Moving a whole stack onto a different item swaps the two slots.
			if(count == Slots[from].Count) {
				var tmp = Slots[from];
				Slots[from] = Slots[to];
				Slots[to] = tmp;
				return;
			}

			// A partial amount into an empty target clones the source stack with the split count.
			// A partial amount onto a different, occupied item falls through and changes nothing.
			if(Slots[to].Count == 0) {
				int leftOvers = Slots[from].Count - count;
				if(leftOvers <= 0) {
					throw new Exception();
				}
				Slots[to] = Slots[from].Clone(Slots[to]);
				Slots[to].Count = count;
				Slots[from].Count -= count;
				return;
			}
		}

		public void HotSwapRow(int row, int commandId) {
			if(commandId != -1) {
				_commandId = commandId;
			}
			// Row 0 gives offset 10, so slots 0–9 trade places with slots 10–19. The row is not
			// range-checked.
			int offset = (row + 1) * 10;
			for(int i = 0; i < 10; i++) {
				ItemStack tmp = this.Slots[i];
				this.Slots[i] = this.Slots[offset + i];
				this.Slots[offset + i] = tmp;
			}
			_needsStorage = true;
		}

		public void CycleRows(int dir, int commandId) {
			if(commandId != -1) {
				_commandId = commandId;
			}
			// Cycle down
			if(dir == 1) {
				ItemStack[] tmp = new ItemStack[10];
				for(int i = 0; i < 10; i++) {
					ItemStack slot = Slots[i];
					tmp[i] = slot;
				}
				for(int i = 10; i < Slots.Length; i++) {
					Slots[i - 10] = Slots[i];
				}
				for(int i = 0; i < 10; i++) {
					Slots[Slots.Length - 10 + i] = tmp[i];
				}
			}
			// Cycle up
			if(dir == -1) {
				ItemStack[] tmp = new ItemStack[this.Slots.Length];
				this.Slots.CopyTo(tmp, 0);
				for(int i = 10; i < this.Slots.Length; i++) {
					Slots[i] = tmp[i - 10];
				}
				for(int i = 0; i < 10; i++) {
					Slots[i] = tmp[tmp.Length - 10 + i];
				}
			}
			_needsStorage = true;
		}

		public ItemStack DropItem(int index, int requestedQuantity, int commandId, out bool wasDropped) {
			if(commandId != -1) {
				_commandId = commandId;
			}
			_needsStorage = true;


			wasDropped = false;



			ItemStack stack = GetItemStack(index);

			// The quantity is clamped to the stack count; zero or negative drops nothing
			// but still returns a stack of that size.
			requestedQuantity = Math.Min(requestedQuantity, stack.Count);
			if(requestedQuantity > 0) {
				Slots[index.Wrap(0, Slots.Length)].Count -= requestedQuantity;
				wasDropped = true;
			}

			return new ItemStack(stack.Item, requestedQuantity);
		}

		/// <summary>
		/// Forces the next Store to write. The latency resolver calls this after copying slots in
		/// from outside.
		/// </summary>
		public void NeedsStorage() {
			_needsStorage = true;
		}
	}
}
