/*
 * Creates or restores TeleporterItem instances, which requires a configuration. It also holds the
 * renderer they share, which Load sets up.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items
{
    public sealed class TeleportItemBuilder : IItemBuilder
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
            // A null configuration throws here, so the teleporter's Control and InteractVerb read
            // components from a configuration that was actually supplied.
            if (configuration == null) throw new Exception("Teleport tool failed to build");

            {
                // A spare teleporter is restored with the new configuration and returned instead
                // of building a new one.
                var teleporter = spare as TeleporterItem;

                if (teleporter != null)
                {
                    teleporter.Restore(configuration, blob);
                    return spare;
                }
            }

            {
                var teleporter = new TeleporterItem(this);
                teleporter.Restore(configuration, blob);
                return teleporter;
            }
        }

        public string Kind()
        {
            return "dornenor.item.Teleporter";
        }

        public ItemRenderer Renderer { get; private set; }
    }
}
