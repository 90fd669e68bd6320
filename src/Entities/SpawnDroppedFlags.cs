/*
 * Bit flags, one per bit from 0 to 17, so any set of options combines with | into one int value.
 */
using System;

namespace Dornenor.Entities
{
    /// <summary>
    /// How ItemEntityBuilder.SpawnDroppedItem drops a stack into the world; test with
    /// SpawnDroppedFlagsHelper.HasFlag.
    /// </summary>
    [Flags]
    public enum SpawnDroppedFlags
    {
        /// <summary>
        /// Zero holds no bit, so (value &amp; None) is zero for every value; test for no options by
        /// comparing the whole value with zero.
        /// </summary>
        None = 0,
        AchievementValid = 1 << 0,
        AttemptPickup = 1 << 1,
        NoAutoPickup = 1 << 2,
        SpawnJitter = 1 << 3,
        AllowBots = 1 << 4,
        ByPlayer = 1 << 5,
        CancelUpwardsVelocity = 1 << 6,
        ComputeDisplacement = 1 << 7,
        ComputePhysics = 1 << 8,
        ComputeVectors = 1 << 9,
        CorrectLocation = 1 << 10,
        DirectorSpawn = 1 << 11,
        EntityAttributesApplied = 1 << 12,
        IsPlayer = 1 << 13,
        PlayerDrop = 1 << 14,
        PreventStable = 1 << 15,
        SkipPickupTimeout = 1 << 16,
        WorldDrop = 1 << 17,
    }
}
