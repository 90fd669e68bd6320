/*
 * Bit flags for game context setup; each member is its own bit, None included (0x1).
 */
using System;
namespace Dornenor
{
    [Flags]
    public enum GameContextInitFlags
    {
        None = 0x1,
        Revalidate = 0x2,
        SkipResourceInits = 0x4,
        Client = 0x8,
        Reload = 0x10,
        StoreBundle = 0x20,
    }
}
