/*
 * Creates or restores Renamer items and holds the plain renderer they share, which Load creates.
 */
using System;
using Plukit.Base;

namespace Dornenor.Items
{

    internal class RenamerBuilder : IItemBuilder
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
            // Throws when configuration is null, so Renamer.Restore only ever receives a
            // configuration from this builder.
            if (configuration == null) throw new Exception("Renamer tool failed to build");

            {
                // Separate blocks keep the two renamer variables apart. A spare Renamer is reused
                // after it is restored.
                var renamer = spare as Renamer;

                if (renamer != null)
                {
                    renamer.Restore(configuration, blob);
                    return spare;
                }
            }

            {
                var renamer = new Renamer(this);
                renamer.Restore(configuration, blob);
                return renamer;
            }
        }

        public string Kind()
        {
            return "dornenor.item.Renamer";
        }

        public ItemRenderer Renderer { get; private set; }
    }
}
