/*
 * Draws a dropped item stack in the world: it spins and bobs, blinks as despawn nears, and shows
 * up to three copies and a floating count. Once picked up, it shrinks while flying toward the
 * collector. RenderUpdate tracks the collector's position and when that animation starts, and
 * ClientUpdate feeds physics snapshots into a position history. Render reads that history at a
 * lag-adjusted time to place the item.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Entities
{
    internal sealed class ItemEntityPainter : EntityPainter
    {
        private readonly BillboardNumberRenderer _billboardNumberRenderer = new BillboardNumberRenderer();
        /// <summary>
        /// Collector's position while the pickup animation runs; null otherwise, which makes Render
        /// skip an item that cannot be picked up.
        /// </summary>
        private Vector3D? _targetPosition;
        private readonly EntityPositionHistory _history;
        /// <summary>
        /// Start of the pickup animation, set once from the first RenderUpdate that finds a live
        /// collector.
        /// </summary>
        private Timestep _pickedUpTimestep;

        public ItemEntityPainter()
        {
            _history = new EntityPositionHistory();
        }

        protected override void Dispose(bool disposing)
        {
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps)
        {
            var item = (ItemEntityLogic)entity.Logic;
            var pickup = item.PickedUpBy;

            // The item flies only when it is no longer pickable and its PickedUpBy entity still
            // exists; the target position is refreshed every update.
            if (!item.CanBePickedUp() && facade.TryGetEntity(pickup, out var collectedBy))
            {
                _targetPosition = collectedBy.Physics.Position;

                if (_pickedUpTimestep.IsNull())
                {
                    // If the pickup happened more than ItemPostPickupLinger ago, no animation
                    // start is recorded.
                    if (timestep - item.PickedUpTimestep > Constants.ItemPostPickupLinger) return;
                    _pickedUpTimestep = timestep;
                }
            }
            else
            {
                _targetPosition = null;
            }
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
            _history.UpdatePosition(timestep, entity.Physics.LatestUpdateTimestep, entity.Physics.Position, entity.Physics.Velocity, Heading.FromVector(entity.Physics.Velocity),
                entity.Physics.StandingPosition, entity.Physics.Revision);
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity,
            AvatarController avatarController, Timestep renderTimestep)
        {
            // Clears the numbers queued last frame; Render queues the count again each frame.
            _billboardNumberRenderer.Purge();
        }

        private void ReadHistoricalData(Entity entity, Timestep step, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing)
        {
            // Samples the history at the time the lag estimator gives for step, and falls back to
            // the live physics state when that fails.
            if (!_history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing))
            {
                position = entity.Physics.Position;
                heading = Heading.FromVector(entity.Physics.Velocity);
                velocity = entity.Physics.Velocity;
                standing = entity.Physics.StandingPosition;
            }
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode)
        {
            if (renderMode == RenderMode.Normal && !this.PlayerCanSee(entity.Physics.Position, avatarController, renderTimestep, Constants.BaseRendererRadius))
            {
                return;
            }

            var item = (ItemEntityLogic)entity.Logic;

            if (renderMode == RenderMode.Normal && renderTimestep - item.BirthTimestep >= Constants.ItemDespawnWarnDelay)
            {
                // The fractional part of elapsed intervals is the blink phase. At 3.7 intervals it
                // is 0.7, and the item is hidden that frame if 0.7 exceeds
                // ItemDespawnBlinkFraction.
                var cmp = ((renderTimestep - item.BirthTimestep) / (double)Constants.ItemDespawnBlinkInterval);
                cmp -= (int)cmp;
                if (cmp > Constants.ItemDespawnBlinkFraction) return;
            }

            var birthTimestep = item.BirthTimestep;

            // Elapsed time is divided by 1,000,000, so the speed constants count full turns per
            // 1,000,000 timestep units; angles wrap to 0..2π.
            var rotation = (float)(Constants.ItemDropRotationSpeed * Math.PI * 2.0 * ((renderTimestep - birthTimestep) / 1000000.0) % (Math.PI * 2.0));
            var bob = Constants.ItemDropBobOffset + Constants.ItemDropBobMagnitude * (float)Math.Sin(Constants.ItemDropBobSpeed * Math.PI * 2.0 * ((renderTimestep - birthTimestep) / 1000000.0) % (Math.PI * 2.0));

            Vector3D position;
            Vector3D velocity; Heading heading; Vector3I? standing;
            ReadHistoricalData(entity, renderTimestep, out position, out velocity, out heading, out standing);

            float scale;
            if (!item.CanBePickedUp()) //Pickup animation shenanigans
            {
                if (!_targetPosition.HasValue) return;
                // Clamped to 0..1.1, so a finished animation gives more than 1 and the item stops
                // being drawn.
                var halt = ((renderTimestep - _pickedUpTimestep) / (double)Constants.ItemPostPickupDuration).Clamp(0, 1.1);
                if (halt > 1.0) return;
                // The shrinking scale uses Smoohtstep(halt, 1, 0), and the blend toward the
                // collector uses Smoohtstep(halt, 0, 1).
                scale = (float)Interpolation.Smoohtstep(halt, 1, 0) * Constants.ItemEntityBaseRenderScale;
                var interp = Interpolation.Smoohtstep(halt, 0, 1);

                position = Vector3D.Lerp(position, _targetPosition.Value, interp);
            }
            else
            {
                scale = item.RenderScale;
            }

            var model = Matrix4F.CreateScale(scale);

            model = Matrix4F.Multiply(Matrix4F.CreateRotationY(rotation), model);
            model = Matrix4F.CreateTranslationAndMultiply(new Vector3F(0, bob, 0), ref model);

            var transformation = model.Translate((position - renderOrigin)).Multiply(ref matrix);

            ClientContext.ItemRendererManager.RenderInWorldIconSized(item.Stack.Item, graphics, ref transformation);

            // Two or more items add a second copy and three or more a third, each shifted 0.1 in X
            // and Y in model space. Larger stacks still show three.
            if (item.Stack.Count > 1)
            {
                var dockedMatrixA = Matrix4F.CreateTranslationAndMultiply(new Vector3F(-0.1f, -0.1f, 0), ref model).Translate(0.1f, 0.1f, 0);
                var transformationA = dockedMatrixA.Translate((position - renderOrigin)).Multiply(ref matrix);
                ClientContext.ItemRendererManager.RenderInWorldIconSized(item.Stack.Item, graphics, ref transformationA);

                if (item.Stack.Count > 2)
                {
                    var dockedMatrixB = Matrix4F.CreateTranslationAndMultiply(new Vector3F(0.1f, 0.1f, 0), ref model).Translate(-0.1f, -0.1f, 0);
                    var transformationB = dockedMatrixB.Translate((position - renderOrigin)).Multiply(ref matrix);
                    ClientContext.ItemRendererManager.RenderInWorldIconSized(item.Stack.Item, graphics, ref transformationB);
                }
            }

            if (renderMode == RenderMode.Normal)
            {
                var distance = (avatarController.Physics.Position - position).LengthSquared();
                if (item.Stack.Count > 1 && distance < Constants.DockedItemCountRenderCullDistanceSquared)
                {
                    // With D the cull distance squared and d the squared distance, alpha = 2 - (D
                    // - d)/D, which runs from 1 at the item toward 2 at the edge; d = D/2 gives
                    // 1.5.
                    var alpha = 2 - (Constants.DockedItemCountRenderCullDistanceSquared - (float)distance) / Constants.DockedItemCountRenderCullDistanceSquared;

                    // The offset's X ends up built from Radius.X and its Z from Radius.Z, each
                    // widened by the scaled billboard radius.
                    var hackOffsetX = item.Stack.Item.Configuration.ModelBoundingBox.Radius.Z + Constants.DockedItemCountBillboardRadius * scale;
                    var hackOffsetZ = item.Stack.Item.Configuration.ModelBoundingBox.Radius.X + Constants.DockedItemCountBillboardRadius * scale;
                    var renderOffset = new Vector3D(hackOffsetZ, bob * scale + Constants.DockedItemCountBillboardRadius, hackOffsetX);

                    _billboardNumberRenderer.DrawInteger(item.Stack.Count, position, renderOffset, alpha);
                }

                _billboardNumberRenderer.Draw(graphics, renderOrigin, ref matrix);
            }
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
