/*
 * Turns an item config blob into a CollectableComponent through the builder registered as
 * "collectable". The component captures the priority, the secret flag, the grouping and the museum
 * point value at construction. Each value is exposed through a getter and does not change
 * afterwards.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    [Obfuscation(Exclude = true)]
    public sealed class CollectableComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "collectable";
        }

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public object Instance(Blob config)
        {
            return new CollectableComponent(config);
        }
    }

    public sealed class CollectableComponent
    {
        private readonly int _priority;
        private readonly bool _secret;
        private readonly int _points;
        private readonly string _grouping;

        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public CollectableComponent(Blob config)
        {
            // Priority and grouping are read without fallback values. Secret and points do have
            // fallbacks: false and Constants.DefaultMuseumPointsPerCollectable.
            this._priority = (int)config.GetLong("priority");
            this._secret = config.GetBool("secret", false);
            this._grouping = config.GetString("grouping");
            // The long from the blob is cast to int, the same as priority above.
            this._points = (int)config.GetLong("points", Constants.DefaultMuseumPointsPerCollectable);
        }

        public int Priority()
        {
            return this._priority;
        }

        public bool Secret()
        {
            return this._secret;
        }

        public string Grouping()
        {
            return this._grouping;
        }

        public int Points()
        {
            return this._points;
        }
    }
}
