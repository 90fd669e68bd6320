/*
 * Animates a door tile's state entity on the client by choosing open, close and idle emotes. Each
 * RenderUpdate looks for a villager, player or pet within the door-open distance of the tile and
 * checks whether the logic's interaction revision has changed. Either one can open the door. The
 * remembered open state and swing direction make the later close emote match the way the door
 * opened. Position, rotation and tile configuration come from the entity's door logic, and the
 * voxel drawable comes from the configuration's CustomRenderVoxels.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates
{
    public class DoorTileStateEntityPainter : AnimatedTilePainter
    {
        /// <summary>
        /// The filter is cached in a static delegate so that the per-frame nearest-entity search
        /// does not allocate a new delegate each call.
        /// </summary>
        private static readonly Func<Entity, bool> EntityFilter = EntityFilterImpl;
        /// <summary>
        /// Taken from a pool here and handed back in Dispose.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        public DoorTileStateEntityPainter Builder { get; private set; }
        /// <summary>
        /// _open and _openInwards persist between frames so that Close can pick the close emote
        /// that mirrors the earlier open.
        /// </summary>
        private bool _open = false;
        private bool _openInwards = false;
        private Timestep _lastInteraction;
        private bool _toggleOpen = false;
        private bool _idle = false;
        /// <summary>
        /// Starts at 0, so the first update that sees any other revision counts as an interaction.
        /// </summary>
        private long _lastRev = 0;

        protected override Vector3D EntityPosition(Timestep renderTimestep, Entity entity)
        {
            return entity.DoorTileStateEntityLogic.GetBottomCenter();
        }

        protected override float EntityRotation(Entity entity)
        {
            return entity.DoorTileStateEntityLogic.GetRotationInRadians();
        }

        /// <summary>
        /// Only these three entity kinds open the door by walking near it.
        /// </summary>
        private static bool EntityFilterImpl(Entity entity)
        {
            return entity.Kind == "villager" ||
                    entity.Kind == "player" ||
                    entity.Kind == "dornenor.entity.Pet";
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);

            _effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);

            var logic = entity.DoorTileStateEntityLogic;

            var nearestEntity = facade.FindNearestEntityInRange(logic.Location.ToTileCenterVector3D(), Constants.DoorOpenDistance, EntityFilter);

            // Each revision change flips the toggle. Two interactions in a row therefore open and
            // then close the door again.
            if (_lastRev != logic.GetInteractionRevision())
            {
                _lastRev = logic.GetInteractionRevision();
                _lastInteraction = timestep;
                _toggleOpen = !_toggleOpen;
            }

            // A toggle expires five seconds' worth of timesteps after the last interaction, after
            // which only nearby entities hold the door open.
            if (timestep > (_lastInteraction + (5 * Constants.TimestepsPerSecond)))
            {
                _toggleOpen = false;
            }

            Entity toggleEntity = logic.GetLastToggleEntity(facade);

            if (!_open)
            {
                // && binds tighter than ||, so a nearby entity alone is enough, while a toggle
                // also needs a known toggling entity. The nearby entity wins as the triggerer that
                // decides the swing direction.
                if (nearestEntity != null || _toggleOpen && toggleEntity != null)
                {
                    Open(timestep, logic, nearestEntity ?? toggleEntity);
                }
            }
            else
            {
                // A toggled door stays open with nobody near until the toggle expires.
                if (nearestEntity == null && !_toggleOpen)
                {
                    Close(timestep, entity);
                }
            }

            // The idle emote starts once, after the close animation has finished. It is restarted
            // only after Open or Close clears _idle.
            if (GetAnimation() == null && !_idle && !_open)
            {
	            _idle = true;
                var emote = GameContext.EmoteDatabase.Get("dornenor.emote.tile.Door.idle");
                StartEmote(entity, timestep, emote);
            }
        }

        private void Close(Timestep timestep, Entity entity)
        {
            _idle = false;
            _open = false;
            EmoteConfiguration closeEmote;

            if (_openInwards)
            {
                closeEmote = GameContext.EmoteDatabase.Get("dornenor.emote.tile.Door.closeInwards");
            }
            else
            {
                closeEmote = GameContext.EmoteDatabase.Get("dornenor.emote.tile.Door.closeOutwards");
            }

            StartEmote(entity, timestep, closeEmote);
        }

        private void Open(Timestep timestep, DoorTileStateEntityLogic logic, Entity triggerer)
        {
            var tileCenter = logic.Location.ToTileCenterVector3D();
            // target and oppTarget lie one unit either side of the tile centre along the door's
            // rotated X axis. direction is true when the triggerer is nearer oppTarget (the +X
            // side), and in that case the door opens inwards.
            var target = tileCenter + VectorHelper.RotatePosition(logic.GetRotation(), -Vector3D.UnitX);
            var oppTarget = tileCenter + VectorHelper.RotatePosition(logic.GetRotation(), Vector3D.UnitX);
            var direction =
                (triggerer.Physics.Position - target).LengthSquared() >
                (triggerer.Physics.Position - oppTarget).LengthSquared();
            _idle = false;
            _open = true;
            EmoteConfiguration openEmote;

            if (direction)
            {
                _openInwards = true;
                openEmote = GameContext.EmoteDatabase.Get("dornenor.emote.tile.Door.openInwards");
            }
            else
            {
                _openInwards = false;
                openEmote = GameContext.EmoteDatabase.Get("dornenor.emote.tile.Door.openOutwards");
            }

            StartEmote(logic.Entity, timestep, openEmote);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        /// <summary>
        /// Returns the current physics state with a zero heading instead of any history.
        /// </summary>
        protected override void ReadHistoricalData(Entity entity, EntityUniverseFacade facade, Timestep step, out Vector3D position, out Vector3D velocity, out Vector2F heading)
        {
            position = entity.Physics.Position;
            velocity = entity.Physics.Velocity;
            heading = Vector2F.Zero;
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep)
        {
            base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            base.Render(graphics, ref matrix, renderOrigin, entity, avatarController, renderTimestep, renderMode);
        }

        protected override TileConfiguration GetTileConfiguration(Entity entity)
        {
            return entity.DoorTileStateEntityLogic.GetTileConfig();
        }

        protected override Dictionary<string, Drawable> FetchCharacterLayeredDrawable(Entity entity)
        {
            var customRenderVoxels = entity.DoorTileStateEntityLogic.GetTileConfig().CustomRenderVoxels;

            // A door without CustomRenderVoxels cannot be drawn, so this throws instead of
            // returning nothing.
            if (string.IsNullOrEmpty(customRenderVoxels))
            {
                throw new Exception("Cannot render Door with no CustomRenderVoxels defined.");
            }

            return VoxelResourceLoader.FetchLayeredVoxelDrawablePoll(GameContext.Resources, customRenderVoxels);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (_effectRenderer != null)
                {
                    _effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref _effectRenderer);
                }
            }
        }
    }
}
