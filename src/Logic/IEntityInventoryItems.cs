/*
 * Read access to inventory item stacks by index, alongside an integer CommandId.
 */
namespace Dornenor.Logic {
	public interface IEntityInventoryItems {
		int CommandId { get; }
		ItemStack GetItemStack(int index);
	}
}
