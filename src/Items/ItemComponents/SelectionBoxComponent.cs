/*
 * Stores the selection box code of an item, read from the "selection" key with no default when the
 * "selectionBox" builder instantiates the component. KindCode exposes the kind string statically.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class SelectionBoxComponent
    {
        public string SelectionBox { get; private set; }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public SelectionBoxComponent(Blob config)
        {
            // The string is stored as given; nothing here checks it against known selection boxes.
            this.SelectionBox = config.GetString("selection");
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class SelectionBoxComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "selectionBox";
        }

        public object Instance(Blob config)
        {
            return new SelectionBoxComponent(config);
        }
    }
}
