using System.Collections.Generic;
using Dornenor.Logic;

namespace Dornenor.Destruction
{
    /// <summary>
    /// Implemented by tile state entity logic that decides its own loot: when its tile is
    /// broken, the destruction entity drops these stacks instead of the tile's default loot.
    /// </summary>
    public interface IDropHandler
    {
        IEnumerable<ItemStack> GetItemDrops();
    }
}
