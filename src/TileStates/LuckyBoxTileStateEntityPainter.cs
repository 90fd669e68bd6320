/*
 * Draws a lucky box entity by feeding the animated tile painter from the box's logic. Position
 * comes from its stored bottom centre, rotation from its variant, and configuration and voxel
 * layers from its tile. Each lookup casts the entity's logic and throws when it is not a lucky
 * box. No history is read, so the current physics state is reported for any timestep.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates {
    internal sealed class LuckyBoxTileStateEntityPainter : AnimatedTilePainter {
        protected override Vector3D EntityPosition(Timestep renderTimestep, Entity entity) {
            var box = entity.Logic as LuckyBoxTileStateEntityLogic;
            if(box != null) {
                return box.GetTileCenterBottom();
            }

            throw new Exception("Entity not a lucky box");
        }

        protected override float EntityRotation(Entity entity) {
            var box = entity.Logic as LuckyBoxTileStateEntityLogic;
            if(box != null) {
                return box.GetRotationInRadians();
            }

            throw new Exception("Entity not a lucky box");
        }

        protected override void ReadHistoricalData(Entity entity, EntityUniverseFacade facade, Timestep step,
            out Vector3D position, out Vector3D velocity, out Vector2F heading) {
            // Current position and velocity are returned whatever step is requested, with a zero
            // heading.
            position = entity.Physics.Position;
            velocity = entity.Physics.Velocity;
            heading = Vector2F.Zero;
        }

        protected override TileConfiguration GetTileConfiguration(Entity entity) {
            var box = entity.Logic as LuckyBoxTileStateEntityLogic;
            if(box != null) {
                return box.GetTileConfig();
            }

            throw new Exception("Entity not a lucky box");
        }
        
        protected override Dictionary<string, Drawable> FetchCharacterLayeredDrawable(Entity entity) {
            // The layered drawable is loaded from the configuration's CustomRenderVoxels resource;
            // a null or empty name throws before any load is attempted.
            var customRenderVoxels = this.GetTileConfiguration(entity).CustomRenderVoxels;

            if(string.IsNullOrEmpty(customRenderVoxels)) {
                throw new Exception("Cannot render lucky box with no CustomRenderVoxels defined.");
            }

            return VoxelResourceLoader.FetchLayeredVoxelDrawablePoll(GameContext.Resources, customRenderVoxels);
        }
    }
}
