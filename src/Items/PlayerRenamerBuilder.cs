/*
 * Creates or restores PlayerRenamer items and holds the plain renderer they share, which Load
 * creates.
 */
using System;
using Plukit.Base;

namespace Dornenor.Items
{

    internal class PlayerRenamerBuilder : IItemBuilder
    {
        public void Dispose()
        {

        }

        public void Load()
        {
            Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration configuration, Item spare)
        {
            // A configuration is required, and the build throws without one. As a result, the
            // null-configuration branch in PlayerRenamer.Restore is not reached through this
            // builder.
            if (configuration == null) throw new Exception("PlayerRenamer tool failed to build");

            {
                // The braces give each renamer variable its own scope. A spare PlayerRenamer is
                // restored in place and returned.
                var renamer = spare as PlayerRenamer;

                if (renamer != null)
                {
                    renamer.Restore(configuration, blob);
                    return spare;
                }
            }

            {
                var renamer = new PlayerRenamer(this);
                renamer.Restore(configuration, blob);
                return renamer;
            }
        }

        public string Kind()
        {
            return "dornenor.item.PlayerRenamer";
        }

        public ItemRenderer Renderer { get; private set; }
    }
}
