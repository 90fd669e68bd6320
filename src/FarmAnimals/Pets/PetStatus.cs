/*
 * Adds an affection score to the general animal status. The score starts at 1, stays clamped
 * between 0 and a maximum, sets NeedsStore only when it really changes, and is saved and loaded
 * under the "affection" key next to the base status data.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.FarmAnimals.Pets {
    public class PetStatus : AnimalStatus {

        public int Affection { get; private set; }

        public PetStatus() {
            Affection = 1;
        }

        /// <summary>
        /// Example: at Affection 2, an amount of -10 clamps to 0, and NeedsStore is set because the
        /// value changed; at 0, a further negative amount changes nothing and leaves NeedsStore
        /// alone.
        /// </summary>
        public void AdjustAffection(int amount)
        {
            var clampedAffection = (Affection + amount).Clamp(0, Constants.FarmAnimalMaxAffection);
            if (clampedAffection != Affection)
            {
                Affection = clampedAffection;
                NeedsStore = true;
            }
        }

        /// <summary>
        /// These older helpers move by one and clamp to a fixed top of 5, not to
        /// FarmAnimalMaxAffection.
        /// </summary>
        [System.Obsolete("Should use AdjustAffection() instead.")]
        public void IncreaseAffection() {
            var clampedAffection = (Affection + 1).Clamp(0, 5);
            if (clampedAffection != Affection) {
                Affection = clampedAffection;
                NeedsStore = true;
            }
        }

        [System.Obsolete("Should use AdjustAffection() instead.")]
        public void DecreaseAffection() {
            var clampedAffection = (Affection - 1).Clamp(0, 5);
            if (clampedAffection != Affection) {
                Affection = clampedAffection;
                NeedsStore = true;
            }
        }

        public bool LikesOwner() {
            return Affection >= 3;
        }

        /// <summary>
        /// Wanting to give a gift requires both a good mood from the base status and Affection of
        /// at least 3.
        /// </summary>
        public bool WantsToGiveGift() {
            return IsInGoodMood() && LikesOwner();
        }

        public override void Store(Blob blob) {
            base.Store(blob);
            blob.SetLong("affection", Affection);
        }

        public override void Restore(Blob blob) {
            base.Restore(blob);
            // A blob without the key restores 0, not the constructor's starting value of 1.
            Affection = (int)blob.GetLong("affection", 0);
        }

        /// <summary>
        /// Pets always report that they should not despawn.
        /// </summary>
        public override bool ShouldDespawn() {
            return false;
        }
    }
}
