/*
 * Renders a spawning crate as an animated tile. Position, rotation and tile configuration are read
 * from the entity's SpawningCrateTileStateEntityLogic, and the model comes from the
 * configuration's CustomRenderVoxels. When the tile's SpawnerComponent sets SuppressRendering,
 * RenderUpdate latches a flag that makes BeforeRender and Render skip drawing. Every lookup throws
 * if the entity is not a spawning crate.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Draw;
using Dornenor.FarmAnimals;
using Dornenor.Gfx;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates
{
    internal sealed class SpawningCrateTileStateEntityPainter : AnimatedTilePainter
    {
        /// <summary>
        /// Set by RenderUpdate and never cleared, so once rendering is suppressed it stays
        /// suppressed for this painter instance.
        /// </summary>
        private bool _suppressRendering;

        protected override Vector3D EntityPosition(Timestep renderTimestep, Entity entity)
        {
            // Uses the logic's bottom centre, which includes the tile's Y offset, rather than the
            // physics position.
            var logic = entity.SpawningCrateTileStateEntityLogic;
            if (logic != null)
            {
                return logic.GetTileCenterBottom();
            }
            throw new Exception("Entity not a spawning crate");
        }

        protected override float EntityRotation(Entity entity)
        {
            var logic = entity.SpawningCrateTileStateEntityLogic;
            if (logic != null)
            {
                return logic.GetRotationInRadians();
            }
            throw new Exception("Entity not a spawning crate");
        }

        protected override void ReadHistoricalData(Entity entity, EntityUniverseFacade facade, Timestep step,
            out Vector3D position, out Vector3D velocity, out Vector2F heading)
        {
            // History is the current physics state with a zero heading.
            position = entity.Physics.Position;
            velocity = entity.Physics.Velocity;
            heading = Vector2F.Zero;
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            var spawner = GetTileConfiguration(entity).Components.GetOrDefault<SpawnerComponent>();
            // When rendering is suppressed, the base render update is skipped as well, not only
            // the drawing.
            if (spawner != null && spawner.SuppressRendering)
            {
                _suppressRendering = true;
            }
            else
            {
                base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);
            }
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {
            if (!_suppressRendering)
            {
                base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);
            }
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            if (!_suppressRendering)
            {
                base.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, renderMode);
            }
        }

        protected override TileConfiguration GetTileConfiguration(Entity entity)
        {
            var logic = entity.SpawningCrateTileStateEntityLogic;
            if (logic != null)
            {
                return logic.GetTileConfig();
            }
            throw new Exception("Entity not a spawning crate");
        }

        protected override Dictionary<string, Drawable> FetchCharacterLayeredDrawable(Entity entity)
        {
            string voxelId = GetTileConfiguration(entity).CustomRenderVoxels;
            // A crate configuration without CustomRenderVoxels has no model to draw and throws
            // here.
            if (string.IsNullOrEmpty(voxelId)) throw new Exception("Cannot render SpawningCrate with no CustomRenderVoxels defined.");

            return VoxelResourceLoader.FetchLayeredVoxelDrawablePoll(GameContext.Resources, voxelId);
        }
    }
}
