/*
 * Static helpers for autotiling and for tool effect areas. AutoTileProcess checks a tile
 * configuration's autotile rules against the tiles around a placed tile and writes replacement
 * tiles into a map keyed by offset. The methods that build position lists produce a cube, a flat
 * square facing the hit normal, or a rotated rectangle sized by charge, and each ends with
 * SortByDistance. That sort puts positions nearest the hit point first and breaks ties by distance
 * to the player. RotateBoundingBox turns a box shape about the Y axis, and
 * TileEffectRegionOuterLayer collects solid tiles near a hit that border a non-solid tile.
 */
using System;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

// ReSharper disable CompareOfFloatsByEqualityOperator
namespace Dornenor.AutoTiling
{
    public static class TileProcessLogic
    {

        /// <summary>
        /// Each rule is tried in turn, and every matching rule writes its results, so a later rule
        /// overwrites an earlier one at the same offset.
        /// </summary>
        public static bool AutoTileProcess(
            TileConfiguration configuration,
            int baseTileRotation,
            Vector3I cursor,
            Vector3I adjacent,
            uint variant,
            IReadTileFacade facade,
            TileAccessFlags accessFlags,
            ChunkFetchKind chunkFetchKind,
            Vector3IMap<Tile> results)
        {

            // A configuration with no autotile rules produces nothing.
            if (configuration.AutoTiles == null)
            {
                return false;
            }

            Tile tile;

            if (!facade.ReadTile(cursor, accessFlags, chunkFetchKind, EntityId.NullEntityId, out tile))
            {
                return false;
            }

            foreach (var at in configuration.AutoTiles.Info)
            {


                // A rule with LookFromOverride applies only when adjacent equals cursor plus that
                // direction; with an override vector (0,1,0) and cursor (4,10,2), only adjacent
                // (4,11,2) passes.
                if (at.LookFromOverride != Direction.None)
                {
                    Vector3I newAdjacent = at.LookFromOverride.ToVector();
                    newAdjacent.X += cursor.X;
                    newAdjacent.Y += cursor.Y;
                    newAdjacent.Z += cursor.Z;
                    if (adjacent != newAdjacent)
                    {
                        continue;
                    }
                }

                bool matched = true;

                foreach (var dtl in at.DirectionsToLookIn)
                {

                    // Each neighbour offset is rotated by the base tile's rotation and then
                    // measured from adjacent, not from cursor.
                    Vector3I offset = dtl.DirectionOffsetSum;

                    offset = configuration.RotatePosition((uint) baseTileRotation, offset);

                    Vector3I lookAt = adjacent;

                    lookAt.X += offset.X;
                    lookAt.Y += offset.Y;
                    lookAt.Z += offset.Z;

                    Tile tileConfig;
                    // An unreadable neighbour fails the whole rule.
                    if (!facade.ReadTile(lookAt, accessFlags, chunkFetchKind, EntityId.NullEntityId, out tileConfig))
                    {
                        matched = false;
                        break;
                    }

                    // A compound filler tile is followed to its core through CompoundOffset, so
                    // the checks below test the core tile's configuration and rotation.
                    if (tileConfig.Configuration.CompoundFiller)
                    {
                        Vector3I newLook = lookAt + tileConfig.Configuration.CompoundOffset(tileConfig);
                        if (!facade.ReadTile(newLook, accessFlags, chunkFetchKind, EntityId.NullEntityId, out tileConfig))
                        {
                            matched = false;
                            break;
                        }
                    }

                    if (dtl.Rotation != null)
                    {
                        // Rotation is compared relative to the base tile; with Mod wrapping into
                        // 0–3, a neighbour at rotation 1 under base rotation 3 gives (1 − 3) mod 4
                        // = 2.
                        int tileRot = (int)tileConfig.Configuration.Rotation(tileConfig.Variant());
                        int adjustedRot = (tileRot - baseTileRotation).Mod(4);
                        if (adjustedRot != dtl.Rotation.Value)
                        {
                            matched = false;
                            break;
                        }
                    }

                    // The neighbour's configuration must be one of the rule's allowed tiles.
                    if (!dtl.MatchingTiles.Contains(tileConfig.Configuration))
                    {
                        matched = false;
                        break;
                    }

                }

                if (!matched)
                {
                    continue;
                }

                DeterministicRandom random = GameContext.RandomSource;

                foreach (var res in at.Results)
                {
                    // The result tile name "this" means the configuration being processed; any
                    // other name is looked up in the tile database.
                    TileConfiguration selectedTile = res.Tile == "this" ? configuration : GameContext.TileDatabase.GetTileConfiguration(res.Tile);
                    // Starts from the placed variant, masked to what the selected tile allows;
                    // rotation and alt are then replaced.
                    uint selectedVariant = selectedTile.MaskPlacementVariant(variant);

                    Vector3I dirOffset = res.DirectionOffsetSum;
                    dirOffset = selectedTile.RotatePosition((uint)baseTileRotation, dirOffset);

                    // A rule without a fixed rotation gets one from random.Next(4); either way the
                    // base rotation is added before wrapping, so rule rotation 2 on base 3 gives 5
                    // mod 4 = 1.
                    int rot = res.Rotation ?? random.Next(4);

                    selectedVariant = selectedTile.UpdateVariantWithNewRotation(selectedVariant, (uint)(rot + baseTileRotation).Mod(4));

                    if (selectedTile.AltsCount > 0)
                    {
                        uint alt = res.Alt;
                        // The rule's alt is kept only when both tiles have the same alt count;
                        // otherwise a random alt from random.Next(AltsCount) is used.
                        if (selectedTile.AltsCount != configuration.AltsCount) alt = (uint)random.Next((int)selectedTile.AltsCount);
                        selectedVariant = selectedTile.UpdateVariantWithNewAlt(selectedVariant, alt);
                    }

                    // Keyed by the rotated offset rather than by an absolute position.
                    results[dirOffset] = selectedTile.MakeTile(selectedVariant);
                }

            }

            // True whenever results holds any entry, including entries that were there before the
            // call.
            return results.Count != 0;

        }

        public static void TileEffectRegion(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I location,
            int charge,
            Lyst<Vector3I> results)
        {
            // Vector3I.Up as the normal gives a flat square of side 2·charge+1 in the X–Z plane;
            // charge 1 gives 9 positions.
            TileEffectRegionRelativeRadius3D(tileCursorHitPoint, physicsPosition, location, Vector3I.Up, charge, results);
        }

        public static Lyst<Vector3I> TileEffectRegionRadius3D(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I location,
            int radius)
        {

            // Subtracting 0.5 from both points is the same as measuring to tile centres, since |t
            // − (p − 0.5)| = |(t + 0.5) − p| for integer tile coordinates t.
            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);

            // The capacity is only a starting size; the loops add (2r+1)³ positions, which is 27
            // for radius 1.
            var strictReturn = new Lyst<Vector3I>(radius * radius * radius);

            for (int x = -radius; x <= radius; x++)
            {
                for (int y = -radius; y <= radius; y++)
                {
                    for (int z = -radius; z <= radius; z++)
                    {
                        strictReturn.Add(location + new Vector3I(x, y, z));
                    }
                }
            }

            SortByDistance(sample, position, strictReturn);

            return strictReturn;
        }

        public static void TileEffectRegionRelativeRadius3D(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            Vector3I normal,
            int charge,
            Lyst<Vector3I> result)
        {

            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);
            int radius = charge;

            // The sign is dropped, so a normal and its opposite pick the same plane.
            normal = new Vector3I(System.Math.Abs(normal.X), System.Math.Abs(normal.Y), System.Math.Abs(normal.Z));

            for (int out1 = -radius; out1 <= radius; out1++)
            {
                for (int out2 = -radius; out2 <= radius; out2++)
                {
                    Vector3I coord;
                    // An X normal gives the Y–Z plane, a Z normal the X–Y plane, and any other
                    // normal, including zero, the X–Z plane.
                    if (normal.X > 0)
                        coord = new Vector3I(0, out2, out1);
                    else if (normal.Z > 0)
                        coord = new Vector3I(out1, out2, 0);
                    else
                        coord = new Vector3I(out2, 0, out1);

                    // Appends to result without clearing it, and the sort below reorders
                    // everything in the list.
                    result.Add(hitLocation + coord);
                }
            }

            SortByDistance(sample, position, result);
        }

        public static void TileEffectRegionLineMode(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            Vector3I normal,
            int charge,
            int X,
            int Y,
            Lyst<Vector3I> results)
        {
            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);
            // Width X and length Y come straight from the caller here instead of from a charge
            // table.
            RotateAndCenter(tileCursorHitPoint, physicsPosition, hitLocation, ref X, ref Y, results);
            SortByDistance(sample, position, results);
        }

        public static void TileEffectRegionLineMode(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            Vector3I normal,
            int charge,
            Lyst<Vector3I> results)
        {
            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);
            int x, y;
            // Charge picks width × length: 1 gives 1×3, 2 gives 1×5, 3 gives 3×5, and any other
            // value a single tile.
            switch(charge){
                case 1:
                    x = 1;
                    y = 3;
                    break;
                case 2:
                    x = 1;
                    y = 5;
                    break;
                case 3:
                    x = 3;
                    y = 5;
                    break;
                default:
                    x = 1;
                    y = 1;
                    break;
            }
            RotateAndCenter(tileCursorHitPoint, physicsPosition, hitLocation, ref x, ref y, results);
            SortByDistance(sample, position, results);
        }

        public static void TileEffectRegionLineModeShovel(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            Vector3I normal,
            int charge,
            Lyst<Vector3I> results)
        {
            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);
            int x, y;
            // Shovel sizes are larger: 1 gives 1×5, 2 gives 3×5, 3 gives 5×7, and any other value
            // 1×1.
            switch(charge){
                case 1:
                    x = 1;
                    y = 5;
                    break;
                case 2:
                    x = 3;
                    y = 5;
                    break;
                case 3:
                    x = 5;
                    y = 7;
                    break;
                default:
                    x = 1;
                    y = 1;
                    break;
            }
            RotateAndCenter(tileCursorHitPoint, physicsPosition, hitLocation, ref x, ref y, results);
            SortByDistance(sample, position, results);
        }

        /// <summary>
        /// Appends an X-by-Y rectangle of positions at hitLocation, turned to the quarter turn
        /// nearest the horizontal direction from the hit point to physicsPosition and shifted to
        /// centre it across its width. X and Y are overwritten with the rotated, negated extents;
        /// the public callers pass their own locals or value parameters.
        /// </summary>
        private static void RotateAndCenter(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            ref int X,
            ref int Y,
            Lyst<Vector3I> result)
        {

            var offset = physicsPosition - tileCursorHitPoint;
            var degreesFacing = new Vector2D(offset.X, offset.Z).Angle();
            // Rounds the angle to the nearest multiple of π/2, so the rectangle lies on the grid
            // axes.
            var radianVal = System.Math.Round(degreesFacing / (System.Math.PI / 2)) * (System.Math.PI / 2);

            // Half the width, rounded down: 3 gives 1, 5 gives 2 and 1 gives 0.
            double halfX = System.Math.Floor((float)(X) / 2.0f);

            Matrix4F mat = Matrix4F.CreateRotationY((float)radianVal);
            Vector3D adjustVect = Vector3D.Transform(new Vector3D(halfX, 0, 0), ref mat);
            // The centring shift, rotated with the rectangle and cut to integers by cast.
            Vector3I adjustPosition = new Vector3I((int)adjustVect.X, (int)adjustVect.Y, (int)adjustVect.Z);

            // Rotating (X, 0, Y) and negating gives signed extents; with no rotation, X = 3 and Y
            // = 5 become −3 and −5.
            Vector3D negLimits = Vector3D.Transform(new Vector3D(X, 0, Y), ref mat);
            X = (-(int)System.Math.Round(negLimits.X));
            Y = (-(int)System.Math.Round(negLimits.Z));

            // Each loop steps toward its signed extent by that extent's sign; in the unrotated 3×5
            // case, columns run 0, −1, −2 and rows 0 to −4, and the shift (1, 0, 0) moves the
            // columns to 1, 0, −1.
            for (int row = 0; row != Y; row += System.Math.Sign(Y))
            {
                for (int col = 0; col != X; col += System.Math.Sign(X))
                {
                    Vector3I noAdjustOffset = new Vector3I(col, 0, row);
                    result.Add(hitLocation + noAdjustOffset + adjustPosition);
                }
            }
        }

        public static void TileEffectRegionWideMode(
            Vector3D tileCursorHitPoint,
            Vector3D physicsPosition,
            Vector3I hitLocation,
            Vector3I normal,
            int charge,
            Lyst<Vector3I> result)
        {
            var sample = tileCursorHitPoint - new Vector3D(0.5, 0.5, 0.5);
            var position = physicsPosition - new Vector3D(0.5, 0.5, 0.5);
            int x, y;
            switch(charge){
                // Wide mode uses short rows: 1 gives 3×1, 2 gives 5×1, 3 gives 5×3, and any other
                // value 1×1.
                case 1:
                    x = 3;
                    y = 1;
                    break;
                case 2:
                    x = 5;
                    y = 1;
                    break;
                case 3:
                    x = 5;
                    y = 3;
                    break;
                default:
                    x = 1;
                    y = 1;
                    break;
            }
            RotateAndCenter(tileCursorHitPoint, physicsPosition, hitLocation, ref x, ref y, result);
            SortByDistance(sample, position, result);
        }

        /// <summary>
        /// Sorts the list's backing array in place over its first Count entries; fixed pins the
        /// array so QuickSort can work through a raw pointer.
        /// </summary>
        private static void SortByDistance(
            Vector3D sample,
            Vector3D position,
            Lyst<Vector3I> result)
        {
            unsafe
            {
                fixed (Vector3I* fixedPointer = result.Internal)
                {
                    QuickSort(fixedPointer, 0, result.Count - 1, sample, position);
                }
            }
        }

        /// <summary>
        /// Orders by squared distance to the hit sample, then by squared distance to the player
        /// position; squared lengths keep the same order as true distances without a square root.
        /// </summary>
        private static int QuickSortCompare(Vector3D x, Vector3D y, Vector3D sample, Vector3D position)
        {
            var d1a = Vector3D.DiffLengthSquared(x, sample);
            var d1b = (y - sample).LengthSquared();
            int res = d1a.CompareTo(d1b);

            if (res != 0)
            {
                return res;
            }
            else
            {
                d1a = (x - position).LengthSquared();
                d1b = (y - position).LengthSquared();
                return d1a.CompareTo(d1b);
            }
        }

        /// <summary>
        /// Hoare-style quicksort with the middle element as pivot. After partitioning, it recurses
        /// into the left part only when the right part also needs sorting; otherwise it narrows b
        /// and loops on the left. The right part is handled by looping with a = i.
        /// </summary>
        private static unsafe void QuickSort(Vector3I* items, int aa, int bb, Vector3D sample, Vector3D position)
        {
            int a = aa;
            int b = bb;
            while (true)
            {
                int i = a;
                int j = b;
                // The pivot value is copied out, so swaps during partitioning don't change it.
                Vector3D v = items[(a + b) / 2].ToVector3D();
                do
                {
                    while (QuickSortCompare(items[i].ToVector3D(), v, sample, position) < 0) i++;

                    while (QuickSortCompare(items[j].ToVector3D(), v, sample, position) > 0) j--;

                    if (i <= j)
                    {
                        Vector3I swap = items[i];
                        items[i] = items[j];
                        items[j] = swap;
                        i++;
                        j--;
                    }
                } while (i <= j);

                if (a < j)
                {
                    if (i < b) QuickSort(items, a, j, sample, position);
                    else
                    {
                        b = j;
                        continue;
                    }
                }

                if (i >= b) break;

                a = i;
            }
        }

        /// <summary>
        /// Only boxes change: the half-extent vector is rotated about Y and made non-negative with
        /// Abs, so a quarter turn swaps its X and Z extents. Other shapes come back unchanged.
        /// </summary>
        public static Shape RotateBoundingBox(Shape shape, float radians)
        {
            if (shape.Kind == ShapeKind.Box)
            {
                var rotMat = Matrix4F.CreateRotationY(radians);
                return Shape.MakeCenteredBox(shape.Center, Vector3D.Transform(shape.Radius, ref rotMat).Abs());
            }
            return shape;
        }

        /// <summary>
        /// Scans a (2·charge+1)³ cube around hitLocation and resolves each position to its compound
        /// core tile. It keeps solid core tiles whose read region contains a tile with a non-null,
        /// non-solid configuration, keyed by the core location.
        /// </summary>
        public static Vector3IMap<Tile> TileEffectRegionOuterLayer(
            EntityUniverseFacade facade,
            Vector3I hitLocation,
            int charge)
        {
            int radius = charge;
            var tiles = new Vector3IMap<Tile>();
            for (var x = -radius; x <= radius; x++)
            {
                for (var y = -radius; y <= radius; y++)
                {
                    for (var z = -radius; z <= radius; z++)
                    {
                        Vector3I loc;
                        Tile init;

                        // Positions that can't be resolved to a core tile are skipped.
                        if (!facade.FindReadCompoundTileCore(hitLocation + new Vector3I(x, y, z), TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out loc, out init))
                        {
                            continue;
                        }

                        if (!init.Configuration.Solid)
                        {
                            continue;
                        }

                        var area = new Tile[(2 + 1) * (2 + 1)];

                        // Reads the region starting at the core location with size Vector3I.One *
                        // 2 into area; an unreadable region skips this tile.
                        if (!facade.ReadTileRegion(loc, Vector3I.One * 2, area, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                        {
                            continue;
                        }


                        foreach (var t in area)
                        {
                            // Slots with a null configuration are ignored; one non-solid neighbour
                            // is enough to keep the tile.
                            if (t.Configuration != null && !t.Configuration.Solid)
                            {
                                tiles.Add(loc, init);
                                break;
                            }
                        }
                    }
                }
            }
            return tiles;
        }
    }
}
