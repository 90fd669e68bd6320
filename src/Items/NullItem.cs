/*
 * Represents an empty item. Clone returns the shared Item.NullItem, Same is true only for that
 * instance, and NullItemBuilder hands it out for every build. Update and Control do nothing,
 * queries return empty strings or false, and GetComponents returns an empty set rather than null.
 * Store writes only the kind, an empty code and the config revision, and strips every other key
 * from the blob.
 */
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Plukit.Base;
using Dornenor.Translation;

namespace Dornenor.Items
{
    internal sealed class NullItem : Item
    {
        /// <summary>
        /// Empty component set shared by all calls, so callers can query components without
        /// checking for null.
        /// </summary>
        private readonly Components _dummyComponents = new Components();

        internal NullItem() : base("dornenor.item.Null")
        {
        }

        public override void Store(Blob blob)
        {
            blob.SetString("kind", "dornenor.item.Null");
            blob.SetString("code", "");
            blob.SetLong("configRevision", _configRevision);

            // More than three entries means keys other than the three just written are present.
            if (blob.KeyValueIteratable.Count > 3)
            {
                // The keys are gathered into a pooled list first and deleted after the loop, so
                // the blob is not changed while it is being enumerated.
                var keys = Allocator.StringLystAllocator.Allocate();

                foreach (var value in blob.KeyValueIteratable)
                {
                    if (value.Key != "kind" && value.Key != "code" && value.Key != "configRevision")
                    {
                        keys.Add(value.Key);
                    }
                }

                foreach (var key in keys)
                {
                    blob.Delete(key);
                }
                // The list is emptied before it goes back to the pool so the next user starts
                // empty.
                keys.Clear();
                Allocator.StringLystAllocator.Release(ref keys);
            }
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        }

        public override bool Same(Item item)
        {
            // Compares references, so only the shared instance matches.
            return item == Item.NullItem;
        }

        public override Item Clone(Item spare)
        {
            // Ignores spare; every copy of the empty item is the shared instance.
            return Item.NullItem;
        }

        protected override void AssignFrom(Item item)
        {
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override string GetItemCode()
        {
            return "";
        }

        public override Components GetComponents()
        {
            return _dummyComponents;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        public override string GetItemTranslation(LanguageDatabase lang)
        {
            return "";
        }

        public override bool CanBeGifted()
        {
            return false;
        }

        public override string GetItemDescription(LanguageDatabase lang)
        {
            return "";
        }
    }
}
