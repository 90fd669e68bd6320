/*
 * Works out each frame where the particle editor sits and hands that point to the editor's Update.
 * When the editor is snapped to a tile, the point follows the tile the avatar looks at. That tile
 * is resolved to its compound-tile core and nudged by half of the tile's centre in X and Z.
 * Otherwise the point floats at a fixed offset from the avatar.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.Rendering
{
    internal sealed class ParticleEditorRenderer
    {
        /// <summary>
        /// Offset from the avatar's physics position used when the editor is not snapped.
        /// </summary>
        private static Vector3D UnsnappedOffset = new Vector3D(2.5, 2, 0);

        private Vector3D _position;
        private bool _snapped;

        public void Dispose()
        {
        }

        public void Draw(Timestep step, DeviceContext graphics, ref Matrix4F matrix, Entity avatar, Universe universe)
        {
            var editor = ClientContext.OverlayController.ParticleEditor;

            if (editor.IsSnappedToTile())
            {
                Vector3I location, normal;

                // If the avatar looks at no tile, only _snapped changes, so _position keeps the
                // last point it was given.
                if (avatar.PlayerEntityLogic.LookingAtTile(out location, out normal))
                {
                    _position = location.ToVector3D();
                    _snapped = true;

                    // Replaces location with the compound tile's core, so a multi-block tile is
                    // anchored at one cell.
                    universe.FindCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out location);

                    Tile tile;
                    Vector3I matrixOrigin;

                    if (universe.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out matrixOrigin, out tile))
                    {
                        var center = tile.Configuration.TileCenter(Vector3I.Zero, tile.Variant());
                        // Half the configured centre is added in X and Z only. A centre of (1, y,
                        // 1) moves the point by (0.5, 0, 0.5).
                        _position += new Vector3D(center.X * 0.5, 0, center.Z * 0.5);
                    }
                }
                else
                {
                    _snapped = false;
                }
            }
            else
            {
                _snapped = false;
                _position = avatar.Physics.Position + UnsnappedOffset;
            }

            editor.Update(_position, step);
        }
    }
}
