/*
 * An item that can hold other CraftItems in its Contains list, which makes it a composite such as
 * a container with its contents. Equality, specification matching, cloning, copying and
 * persistence all walk this nested list recursively. Store writes the children under
 * "additionalItems", keyed by index, together with "additionalItemsLength". Restore accepts either
 * that format, reusing existing children as spares, or a "contains" list, from which it spawns
 * fresh children. Control queues an eat or drink action when the item or something inside it is
 * edible. The CraftItemBuilder supplies the renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    [ItemBuilder(typeof(CraftItemBuilder), "dornenor.item.CraftItem")]
    public sealed class CraftItem : Item
    {
        public CraftItem(CraftItemBuilder builder) : base(builder.Kind())
        {
            this.Builder = builder;
        }

        public CraftItemBuilder Builder { get; private set; }

        /// <summary>
        /// Created lazily by the Contains getter; HasContains and ContainsCount read the field
        /// directly, so checking an empty item allocates no list.
        /// </summary>
        private List<CraftItem> _contains;

        /// <summary>
        /// Kept through Store, Restore, AssignFrom and both copy methods; Restore also accepts it
        /// from a nested "specification" blob.
        /// </summary>
        public bool DecomposeOnPickup;

        public List<CraftItem> Contains
        {
            get
            {
                if (this._contains == null) this._contains = new List<CraftItem>();
                return _contains;
            }
        }

        public bool HasContains()
        {
            return this._contains != null && this._contains.Count > 0;
        }

        public int ContainsCount()
        {
            return this._contains != null ? this._contains.Count : 0;
        }

        public CraftItemBuilder GetItemBuilder()
        {
            return this.Builder;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {
        }

        /// <summary>
        /// Returns this item when it is edible; otherwise it searches the children depth-first and
        /// returns the direct child whose subtree holds an edible item, or null when none does.
        /// </summary>
        public CraftItem FindEdible()
        {
            if(this.Configuration.IsEdible)
                return this;

            if(this.HasContains())
            {
                foreach(CraftItem item in this.Contains)
                {
                    CraftItem foundItem = item.FindEdible();
                    if(foundItem != null)
                    {
                        return item;
                    }

                }
            }

            return null;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Acts only on the frame a button goes down; held buttons do nothing.
            if (!main.DownClick && !alt.DownClick)
                return;

            var player = entity.PlayerEntityLogic;
            Vector3I v, a;

            if (player.ItemFacade.LookingAtTile(out v, out a))
            {
                var tile = facade.FetchTileStateEntityLogic(v, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
                if (tile != null)
                {
                    if (main.DownClick)
                    {
                        // At a dock, eating or drinking is allowed only when no reaction is
                        // selected or the selected one is set to craft manually; otherwise the
                        // fail sound plays. No branch acts on an alt click.
                        if (this.FindEdible() != null && (player.SelectedReaction == null || player.SelectedReaction.TriggerDurationCraftManually))
                        {
                            entity.Logic.ActionFacade.NextAction(this.FindEdible().Configuration.IsDrink ? DrinkEntityAction.KindCode() : EatEntityAction.KindCode());
                        }
                        else
                        {
                            BaseEffects.PlaySound(entity, "dornenor.sound.Fail");
                        }
                    }
                }
                else
                {
                    if (main.DownClick)
                    {
                        if (this.FindEdible() != null)
                        {
                            entity.Logic.ActionFacade.NextAction(this.FindEdible().Configuration.IsDrink ? DrinkEntityAction.KindCode() : EatEntityAction.KindCode());
                        }
                    }
                }
            }
            else
            {
                if (main.DownClick)
                {
                    if (this.FindEdible() != null)
                    {
                        entity.Logic.ActionFacade.NextAction(this.FindEdible().Configuration.IsDrink ? DrinkEntityAction.KindCode() : EatEntityAction.KindCode());
                    }
                }
            }
        }

        /// <summary>
        /// Overrides the base GetHashCode, which throws, so CraftItems can be hash keys; items that
        /// Same treats as equal share a configuration and therefore a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Configuration.GetHashCode();
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public override bool Same(Item item)
        {
            CraftItem craftItem = item as CraftItem;
            // Needs a CraftItem whose configuration compares equal with ==, the same number of
            // children, and, when there are children, a Same match in the other list for each of
            // this item's children.
            return  (craftItem != null)
                    &&
                    (this.Configuration == craftItem.Configuration) 
                    && 
                    (this.ContainsCount() == craftItem.ContainsCount()) 
                    &&
                    (
                        !this.HasContains()
                        ||
                        (
                            !(from containedItem 
                             in this.Contains 
                             where !(craftItem.Contains.Exists(x => x.Same(containedItem)))
                             select containedItem).Any()
                        )
                    );
        }

        /// <summary>
        /// The blob must be a master blob, or this throws. Kind is checked only if present, the
        /// code must match exactly, and unless "specification.wildcardContains" is true the
        /// children must match the "contains" list.
        /// </summary>
        public override bool MatchesSpecification(Blob blob)
        {
            if (!blob.IsMaster())
                throw new Exception();
            if (blob.Contains("kind") && blob.GetString("kind") != this.Kind)
                return false;
            
            if (blob.GetString("code") != this.Configuration.Code)
                return false;

            var wildcard = blob.Contains("specification") && blob.FetchBlob("specification").GetBool("wildcardContains", false);
            if (!wildcard)
            {
                if (blob.Contains("contains"))
                {
                    var reference = blob.FetchList("contains");
                    // Counts must be equal first; this also keeps the index j within this item's
                    // children in the loop below.
                    if (reference.Count != this.ContainsCount())
                        return false;
                    // found[j] marks own children that are already matched, so each one can
                    // satisfy only one reference entry, chosen greedily by first fit. Example:
                    // reference [X, Y] against own [Y, X] matches X to own[1] and Y to own[0].
                    var found = new bool[reference.Count];
                    for (var i = 0; i < reference.Count; i++)
                    {
                        var localSame = false;
                        for (var j = 0; j < reference.Count; j++)
                            if (!found[j] && this.Contains[j].MatchesSpecification(reference[i].Blob()))
                            {
                                found[j] = true;
                                localSame = true;
                                break;
                            }
                        if (!localSame) return false;
                    }
                }
                else
                {
                    // Without a "contains" key, only an item with no children matches.
                    if (this.HasContains())
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Existing child objects are reused as Clone spares to limit allocation, and any extras
        /// are trimmed from the end. Example: with 3 children here and 2 in the source, two are
        /// reassigned and one is removed.
        /// </summary>
        protected override void AssignFrom(Item item)
        {
            var craftItem = (CraftItem) item;
            this.Builder = craftItem.Builder;
            this.Configuration = craftItem.Configuration;
            this.DecomposeOnPickup = craftItem.DecomposeOnPickup;
            for (var i = 0; i < craftItem.ContainsCount(); i++)
            {
                var contained = craftItem.Contains[i];
                // When i equals the current count, there is no spare slot left, so a fresh clone
                // is appended.
                if (this.ContainsCount() == i)
                    this.Contains.Add((CraftItem) contained.Clone(null));
                else this.Contains[i] = (CraftItem) contained.Clone(this.Contains[i]);
            }
            while (this.ContainsCount() > craftItem.ContainsCount())
                this.Contains.RemoveAt(this.ContainsCount()-1);
        }

        public override Item Clone(Item spare)
        {
            // The cast assumes that a matching Kind means the spare is a CraftItem; any other
            // spare is ignored and a full deep Copy is made.
            if (spare != null && spare.Kind == this.Kind)
            {
                ((CraftItem)spare).AssignFrom(this);
                return spare;
            }
            return this.Copy();
        }

        public override ItemRenderer FetchRenderer()
        {
            return this.Builder.Renderer;
        }

        public override void Restore(ItemConfiguration configuration, Blob blob)
        {
            base.Restore(configuration, blob);
            this.Configuration = configuration;
            // The flag is true if it is set at the top level or inside "specification".
            this.DecomposeOnPickup = blob.GetBool("decomposeOnPickup", false) 
                                     || 
                                     (blob.Contains("specification")  && blob.GetBlob("specification").GetBool("decomposeOnPickup", false));
            // The "contains" list format discards the existing children and spawns new ones from
            // each entry.
            if (blob.Contains("contains"))
            {
                this.Contains.Clear();
                if (!blob.IsMaster())
                    throw new Exception();
                foreach (var item in blob.FetchList("contains"))
                {
                    var temp = (CraftItem)GameContext.ItemDatabase.SpawnItem(item.Blob(), null);
                    this.Contains.Add(temp);
                }
            }
            else
            {
                // This is the format written by Store; a length of zero or less clears any
                // existing children.
                var dupCount = (int)blob.GetLong("additionalItemsLength", 0);
                if (dupCount > 0)
                {
                    while (this.Contains.Count < dupCount) this.Contains.Add(null);
                    this.Contains.RemoveRange(dupCount, this.Contains.Count - dupCount);
                    var rest = blob.FetchBlob("additionalItems");
                    for (var i = 0; i < dupCount; i++)
                    {
                        Blob inner;
                        // Each index from 0 to dupCount-1 must have its own sub-blob, or this
                        // throws.
                        if (!rest.TryGetBlob(IntegerStrings.ToString(i), out inner))
                            throw new Exception();
                        this.Contains[i] = (CraftItem)GameContext.ItemDatabase.SpawnItem(inner, this.Contains[i]);
                    }
                }
                else
                {
                    if (this.HasContains())
                        this.Contains.Clear();
                }
            }
        }

        public override string GetItemCode()
        {
            return this.Configuration.Code;
        }

        public override void Store(Blob blob)
        {
            base.Store(blob);
            // The length is always written, even when it is zero; reading Contains here creates
            // the list if it was missing.
            blob.SetLong("additionalItemsLength", this.Contains.Count);
            blob.SetBool("decomposeOnPickup", this.DecomposeOnPickup);
            var first = blob.FetchBlob("additionalItems");
            for (var i = 0; i < this.Contains.Count; i++)
            {
                // Each child is stored in a sub-blob named by its index, which is the key Restore
                // looks up.
                this.Contains[i].Store(first.FetchBlob(IntegerStrings.ToString(i)));
            }
        }

        /// <summary>
        /// Matches by reference, so only that exact child instance is replaced. A null itemToAdd
        /// simply drops it. All other children are deep-copied into the result.
        /// </summary>
        public CraftItem CopyAndReplaceOneItemWithAnother(CraftItem itemToReplace, [CanBeNull] CraftItem itemToAdd)
        {
            CraftItem replacedResult = CopyWithoutAnyContainingItems();
            foreach (var containedItem in this.Contains)
            {
                if (ReferenceEquals(containedItem, itemToReplace))
                {
                    if (itemToAdd != null)
                        replacedResult.Contains.Add(itemToAdd.Copy() as CraftItem);
                }
                else
                    replacedResult.Contains.Add(containedItem.Copy() as CraftItem);
            }
            return replacedResult;
        }

        /// <summary>
        /// The copy shares this item's Builder and Configuration objects but starts with no
        /// children.
        /// </summary>
        public CraftItem CopyWithoutAnyContainingItems()
        {
            var copy = new CraftItem(Builder) {Configuration = Configuration, DecomposeOnPickup = DecomposeOnPickup};
            return copy;
        }

        public override Item Copy()
        {
            // Recursive deep copy: each child copies its own children in turn.
            var copy = CopyWithoutAnyContainingItems();
            foreach (var item in this.Contains)
            {
                copy.Contains.Add(item.Copy() as CraftItem);
            }
            return copy;
        }

        public override Components GetComponents()
        {
            return this.Configuration.Components;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }

        /// <summary>
        /// Edible or drinkable items always show their own verb, "Drink" taking priority over "Eat"
        /// in InteractVerb.
        /// </summary>
        public override bool AlwaysUseMainInteractVerb()
        {
            return this.Configuration.IsDrink || this.Configuration.IsEdible;
        }

        public override string InteractVerb()
        {
            if (this.Configuration.IsDrink)
                return Constants.ControlHintVerbDrink;
            if (this.Configuration.IsEdible)
                return Constants.ControlHintVerbEat;
            return base.InteractVerb();
        }
    }
}
