/*
 * Reads a list of tile replacement rules from config. The "replacerItem" builder creates a
 * ReplacerItemComponent, which turns each entry of the "tiles" list into a ReplacementDefinition.
 * Each definition names the tile to replace, its replacement, and whether to apply colouration.
 * The component also reads a notification tile code.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class ReplacerItemComponent
    {
        public struct ReplacementDefinition
        {
            public string ToReplaceTile;
            public string ReplaceWithTile;
            public bool ApplyColouration;
        }

        public string NotificationTile;

        public List<ReplacementDefinition> Definitions { get; private set; }

        public ReplacerItemComponent(Blob config)
        {
            this.Definitions = new List<ReplacementDefinition>();

            // Definitions keep the list's order, and duplicate entries are added again rather than
            // merged.
            List<BlobEntry> list = config.GetList("tiles");
            foreach (BlobEntry entry in list)
            {
                ReplacementDefinition replacement = new ReplacementDefinition();
                replacement.ToReplaceTile = entry.Blob().GetString("toReplaceTile");
                replacement.ReplaceWithTile = entry.Blob().GetString("replaceWithTile");
                // Colouration is off unless an entry sets it; the two tile codes have no defaults.
                replacement.ApplyColouration = entry.Blob().GetBool("applyColouration", false);
                this.Definitions.Add(replacement);
            }

            // Falls back to the dirt tile code when "notificationTile" is absent. Unlike
            // Definitions, this is a public writable field.
            this.NotificationTile = config.GetString("notificationTile", "dornenor.tile.dirt.Dirt");
        }
    }

    public sealed class ReplacerItemComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "replacerItem";
        }

        public object Instance(Blob config)
        {
            return new ReplacerItemComponent(config);
        }
    }
}
