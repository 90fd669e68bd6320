/*
 * Registers the dropped-item entity kind and spawns dropped item entities. ItemEntityBuilder
 * supplies ItemEntityLogic and ItemEntityPainter for the "dornenor.entity.Item" kind. The two
 * SpawnDroppedItem overloads fill the construct blob that ItemEntityLogic.Construct reads: item,
 * quantity, birth step, position, a randomised throw velocity, pickup markers and despawn day. The
 * parent overload stamps the parent's step and can mark the parent for immediate pickup or exclude
 * it from auto pickup. The parentless overload uses the facade's step and rejects those two flags.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

#pragma warning disable 618
namespace Dornenor.Entities
{
    public static class SpawnDroppedFlagsHelper
    {
        public static bool HasFlag(SpawnDroppedFlags value, SpawnDroppedFlags flag)
        {
            // True only when every bit of flag is set in value; for example,
            // AchievementValid|SpawnJitter tested for SpawnJitter gives true. A zero flag always
            // gives true.
            return (value & flag) == flag;
        }
    }
    
    public sealed class ItemEntityBuilder : IEntityPainterBuilder, IEntityLogicBuilder2
    {
        /// <summary>
        /// The server flag is ignored; both sides get the same logic.
        /// </summary>
        EntityLogic IEntityLogicBuilder.Instance(Entity entity, bool server)
        {
            return new ItemEntityLogic(entity);
        }

        public string Kind
        {
            get
            {
                return KindCode;
            }
        }

        public static string KindCode
        {
            get
            {
                return "dornenor.entity.Item";
            }
        }

        EntityPainter IEntityPainterBuilder.Instance()
        {
            return new ItemEntityPainter();
        }

        public void Load()
        {
        }

        public static void SpawnDroppedItem(Entity parent, EntityUniverseFacade facade, ItemStack stack, Vector3D position, Vector3D velocity, Vector3D lookVector, SpawnDroppedFlags flags, int despawnDay = -1, double additionalVelocity = 0.0)
        {
            // A null stack spawns nothing.
            if (stack.IsNull())
            {
                return;
            }

            if (SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.SpawnJitter))
            {
                // Jitter moves the position by a random in-sphere vector scaled by 0.5 and adds an
                // upward kick of 12 plus a random in-sphere vector to the velocity.
                var positionJitter = GameContext.RandomSource.NextVector3DInSphere() * 0.5;
                var velocityJitter = new Vector3D(0.0, 12.0, 0.0) + GameContext.RandomSource.NextVector3DInSphere() * 1.0;
                position += positionJitter;
                velocity += velocityJitter;
            }
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);
            // Pooled blob, deallocated right after Construct, so nothing may keep a reference to
            // it past that call.
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", KindCode);
            stack.Item.Store(blob.FetchBlob("item"));
            blob.SetBool("achievementValid", SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.AchievementValid));
            // The parent's step becomes the birth step, which starts the despawn and auto-pickup
            // timers in ItemEntityLogic.
            blob.SetTimestep("birthTimestep", parent.Step);
            blob.FetchBlob("position").SetVector3D(position);
            blob.SetLong("quantity", stack.Count);
            var dir = lookVector;
            // The look vector is perturbed by random spread, then normalised, so throw speed is
            // independent of its length; a zero look vector gives a purely random direction.
            dir += GameContext.RandomSource.NextVector3D() * Constants.SpawnItemHeadingSpread;
            dir = dir.Normalized();
            // Speed along the direction is SpawnItemVelocity plus a random fraction of
            // SpawnItemVelocitySpread, added to the inherited velocity. For example, with zero
            // velocity and additionalVelocity 2, the result is dir × (SpawnItemVelocity + r ×
            // SpawnItemVelocitySpread + 2).
            var vel = velocity + dir * (Constants.SpawnItemVelocity + GameContext.RandomSource.NextDouble() * Constants.SpawnItemVelocitySpread);
            vel += dir * additionalVelocity;
            blob.FetchBlob("velocity").SetVector3D(vel);
            // AttemptPickup stores the parent's id so the item's first Update tries to give itself
            // to the parent; otherwise the null id is stored.
            blob.SetLong("attemptPickupBy", SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.AttemptPickup) ? parent.Id.Id : EntityId.NullEntityId.Id);
            // NoAutoPickup stores the parent's id, which CanBeAutoPickedUp then refuses for that
            // entity only.
            blob.SetLong("ignoreAutoPickupBy", SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.NoAutoPickup) ? parent.Id.Id : EntityId.NullEntityId.Id);
            // -1 selects the time-based despawn instead of a day-based one.
            blob.SetLong("despawnDay", despawnDay);
            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);
            // The entity joins the universe only after it is fully constructed.
            facade.AddEntity(entity);
        }

        public static void SpawnDroppedItem(EntityUniverseFacade facade, ItemStack stack, Vector3D position, Vector3D velocity, Vector3D lookVector, SpawnDroppedFlags flags, int despawnDay = -1, double additionalVelocity = 0.0)
        {
            // Without a parent there is no id to store for these flags, so they are rejected
            // before anything else, even for a null stack.
            if (SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.AttemptPickup) || SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.NoAutoPickup))
                throw new ArgumentException("No auto pickup and attempt pickup are not allowed with this overload.", "flags");

            if (stack.IsNull())
            {
                return;
            }

            if (SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.SpawnJitter))
            {
                var positionJitter = GameContext.RandomSource.NextVector3DInSphere() * 0.5;
                var velocityJitter = new Vector3D(0.0, 12.0, 0.0) + GameContext.RandomSource.NextVector3DInSphere() * 1.0;
                position += positionJitter;
                velocity += velocityJitter;
            }
            var id = facade.AllocateNewEntityId();
            var entity = new Entity(id, false, KindCode, true);
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", KindCode);
            stack.Item.Store(blob.FetchBlob("item"));
            blob.SetBool("achievementValid", SpawnDroppedFlagsHelper.HasFlag(flags, SpawnDroppedFlags.AchievementValid));
            // Birth is the facade's current step.
            blob.SetTimestep("birthTimestep", facade.Step);
            blob.FetchBlob("position").SetVector3D(position);
            blob.SetLong("quantity", stack.Count);
            var dir = lookVector;
            dir += GameContext.RandomSource.NextVector3D() * Constants.SpawnItemHeadingSpread;
            dir = dir.Normalized();
            var vel = velocity + dir * (Constants.SpawnItemVelocity + GameContext.RandomSource.NextDouble() * Constants.SpawnItemVelocitySpread);
            vel += dir * additionalVelocity;
            blob.FetchBlob("velocity").SetVector3D(vel);
            blob.SetLong("attemptPickupBy", EntityId.NullEntityId.Id);
            blob.SetLong("ignoreAutoPickupBy", EntityId.NullEntityId.Id);
            blob.SetLong("despawnDay", despawnDay);
            entity.Construct(blob, facade);
            Blob.Deallocate(ref blob);
            facade.AddEntity(entity);
        }

        public bool IsTileStateEntityKind()
        {
            return false;
        }
    }
}
