/*
 * Holds one item per clothing slot in an array indexed by the integer value of ClothingSlot, and
 * keeps it in step with blobs. Equip, unequip, reset, assign and restore all mark the outfit
 * dirty, so that Store writes it again only after a change. StoreFull writes each slot under its
 * index, and Restore reads the same layout back. FromBlob builds a fresh outfit from named keys
 * instead, filling a missing shirt, trousers or shoes with a random design.
 */
using System;
using System.Linq;
using System.Text;
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Player
{
    public class CharacterOutfit
    {
        public enum ClothingSlot
        {
            Shirt,
            Trousers,
            Shoes,
            Accessory,
            Hat
        }

        /// <summary>
        /// Each index is a ClothingSlot cast to int, and every entry is an Item. Empty slots hold
        /// Item.NullItem rather than null.
        /// </summary>
        private readonly Item[] _clothing = new Item[Constants.ClothingSlotCount];
        /// <summary>
        /// Starts true so that the first Store of a new outfit always writes.
        /// </summary>
        private bool _needsStore = true;

        public CharacterOutfit()
        {
            for (var i = 0; i < _clothing.Length; ++i)
            {
                _clothing[i] = Item.NullItem;
            }
        }

        /// <summary>
        /// Writes every slot, dirty or not, into a sub-blob keyed by its index as a string ("0",
        /// "1", …).
        /// </summary>
        public void StoreFull(Blob blob)
        {
            for (var at = 0; at < _clothing.Length; at++)
            {
                var sub = blob.FetchBlob(IntegerStrings.ToString(at));
                _clothing[at].Store(sub);
                // Marks an empty slot with an empty "accessory" code, which Restore reads as a
                // request to clear that slot.
                if (_clothing[at] == Item.NullItem)
                {
                    sub.SetString("accessory", "");
                }
            }
        }

        /// <summary>
        /// Writes only when something changed since the last write, then clears the flag. A second
        /// call with no change in between leaves the blob untouched.
        /// </summary>
        public void Store(Blob blob)
        {
            if (_needsStore)
            {
                _needsStore = false;
                StoreFull(blob);
            }
        }

        /// <summary>
        /// Accessory and hat stay empty when their keys are absent, while shirt, trousers and shoes
        /// get a random design from the database. A key that is present but holds an empty code
        /// gives Item.NullItem.
        /// </summary>
        public static CharacterOutfit FromBlob(Blob blob)
        {
            var outfit = new CharacterOutfit();
            if (blob.Contains("accessory"))
            {
                outfit.EquipClothingInSlot(ClothingSlot.Accessory, SpawnClothing(blob.GetString("accessory"), blob.GetString("accessoryPalette", "")));
            }

            if (blob.Contains("shirt"))
            {
                outfit.EquipClothingInSlot(ClothingSlot.Shirt, SpawnClothing(blob.GetString("shirt"), blob.GetString("shirtPalette", "")));
            }
            else
            {
                outfit.EquipClothingInSlot(ClothingSlot.Shirt, GameContext.CharacterDesignDatabase.RandomShirt());
            }
            if (blob.Contains("trousers"))
            { 
                outfit.EquipClothingInSlot(ClothingSlot.Trousers, SpawnClothing(blob.GetString("trousers"), blob.GetString("trousersPalette", "")));
            }
            else
            {
                outfit.EquipClothingInSlot(ClothingSlot.Trousers, GameContext.CharacterDesignDatabase.RandomTrousers());
            }
            if (blob.Contains("shoes"))
            {
                outfit.EquipClothingInSlot(ClothingSlot.Shoes, SpawnClothing(blob.GetString("shoes"), blob.GetString("shoesPalette", "")));
            }
            else
            {
                outfit.EquipClothingInSlot(ClothingSlot.Shoes, GameContext.CharacterDesignDatabase.RandomShoes());
            }
            if (blob.Contains("hat"))
            {
                outfit.EquipClothingInSlot(ClothingSlot.Hat, SpawnClothing(blob.GetString("hat"), blob.GetString("hatPalette", "")));
            }
     
            return outfit;
        }

        /// <summary>
        /// Builds a temporary clothing description, spawns an item from it through the item
        /// database, and frees the blob before returning.
        /// </summary>
        private static Item SpawnClothing(string code, string palette)
        {
            if (code.IsNullOrEmpty())
            {
                return Item.NullItem;
            }

            var clothingBlob = BlobAllocator.Blob(true);
            clothingBlob.SetString("accessory", code);
            clothingBlob.SetString("palette", palette);
            clothingBlob.SetString("kind", "dornenor.item.Clothing");
            var item = GameContext.ItemDatabase.SpawnItem(clothingBlob, null);
            Blob.Deallocate(ref clothingBlob);
            return item;
        }

        /// <summary>
        /// Reads only the indexes present in the blob, so absent slots keep their current item. The
        /// existing item is kept when both code and palette match. Otherwise a new one is spawned,
        /// with the old item passed along.
        /// </summary>
        public void Restore(Blob blob)
        {
            for (var i = 0; i < _clothing.Length; ++i)
            {
                if(!blob.Contains(IntegerStrings.ToString(i))) continue;

                var sub = blob.GetBlob(IntegerStrings.ToString(i));
                var accessoryCode = sub.GetString("accessory", "");
                var accessoryPalette = sub.GetString("palette", "");
                var clothing = _clothing[i] as ClothingItem;
                if (accessoryCode.IsNullOrEmpty()) _clothing[i] = Item.NullItem;
                else if (!accessoryCode.Equals(_clothing[i].GetItemCode()) || clothing != Item.NullItem && !accessoryPalette.Equals(clothing.Palette)) _clothing[i] = GameContext.ItemDatabase.SpawnItem(sub, _clothing[i]);
            }

            _needsStore = true;
        }

        public void AssignFrom(CharacterOutfit other)
        {
            // Both outfits must have the same slot count, or no copy is made.
            if(_clothing.Length != other._clothing.Length) throw new Exception();

            for (var i = 0; i < _clothing.Length; ++i)
            {
                // Copies each item so that later changes to one outfit's items do not reach the
                // other.
                _clothing[i] = other._clothing[i].Copy();
            }

            _needsStore = true;
        }

        public void Reset()
        {
            for (var i = 0; i < _clothing.Length; ++i)
            {
                _clothing[i] = Item.NullItem;
            }

            _needsStore = true;
        }

        /// <summary>
        /// Slots are compared pairwise by index using Item.Same.
        /// </summary>
        public bool Same(CharacterOutfit other)
        {
            if (_clothing.Length != other._clothing.Length) throw new Exception();
            return !_clothing.Where((t, i) => !t.Same(other._clothing[i])).Any();
        }

        /// <summary>
        /// Returns the item the slot held before if the new one is equipped. It returns the given
        /// item unchanged if that item is refused. Callers can tell which happened by comparing the
        /// result with what they passed.
        /// </summary>
        public Item EquipClothingInSlot(ClothingSlot slot, Item clothes)
        {
            var clothing = clothes as ClothingItem;
            if (clothing == null)
            {
                return clothes;
            }

            // Only the check for the chosen slot can fail, because every other condition is true
            // by its slot inequality. For example, a shirt-kind item sent to Hat passes the first
            // four checks, fails the last one, and is returned.
            if (slot != ClothingSlot.Accessory || clothing.Accessory.Kind == CharacterAccessoryKind.Accessory)
                if (slot != ClothingSlot.Shirt || clothing.Accessory.Kind == CharacterAccessoryKind.Shirt)
                    if (slot != ClothingSlot.Trousers || clothing.Accessory.Kind == CharacterAccessoryKind.Trousers)
                        if (slot != ClothingSlot.Shoes || clothing.Accessory.Kind == CharacterAccessoryKind.Shoes)
                            if (slot != ClothingSlot.Hat || clothing.Accessory.Kind == CharacterAccessoryKind.Hat)
                            {
                                var last = GetClothingInSlot(slot);
                                _clothing[(int) slot] = clothes;
                                _needsStore = true;
                                return last;
                            }
            
            return clothes;
        }

        public Item UnequipClothingInSlot(ClothingSlot slot)
        {
            var last = _clothing[(int) slot];
            // Unequipping an empty slot returns Item.NullItem and leaves the store flag unchanged.
            if (last == Item.NullItem) return last;
            _clothing[(int) slot] = Item.NullItem;
            _needsStore = true;
            return last;
        }

        public Item GetClothingInSlot(ClothingSlot slot)
        {
            var index = (int) slot;
            // A cast integer can lie outside the enum, so the index is checked before the array is
            // read.
            if (index < 0 || index >= _clothing.Length)
                throw new IndexOutOfRangeException("ClothingSlot out of range: " + index);
            return _clothing[index];
        }

        /// <summary>
        /// The constructor fills every slot first, and then AssignFrom replaces each one with a
        /// copy.
        /// </summary>
        public CharacterOutfit Clone()
        {
            var ret = new CharacterOutfit();
            ret.AssignFrom(this);
            return ret;
        }

        public bool IsEmpty()
        {
            // An outfit is empty when every slot matches Item.NullItem.
            return _clothing.All(clothing => Item.NullItem.Same(@clothing));
        }
    }
}
