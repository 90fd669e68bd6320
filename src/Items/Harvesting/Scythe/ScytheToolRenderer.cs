/*
 * Draws the held scythe and plays its swing sounds from an animated soundStage parameter. Stages 1
 * and 2 re-arm the two one-shot flags; stage 3 plays the woosh and stage 4 the hit, each once per
 * swing. The item is drawn through a chain of usage offset, rotation, scale, item matrix and a
 * shift from the render origin to the player.
 */
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Rendering;
using Dornenor.Sound;

namespace Dornenor.Items.Harvesting.Scythe {
    internal sealed class ScytheToolRenderer : ItemRenderer {
        private bool _wooshPlayed;
        private bool _hitPlayed;
        private readonly SoundEmitter _soundEmitter = new SoundEmitter(SoundEmitterVolumeGroup.Sounds);

        public override void Render(Item item, DeviceContext graphics, ref Matrix4F itemMatrix, Vector3D playerPosition, Vector3D renderOrigin, ref Matrix4F matrix, Timestep renderTimestep, string animation, float animationCycle, RenderMode renderMode, bool leftHanded) {
            var renderDelta = (playerPosition - renderOrigin).ToVector3F();

            if (renderMode == RenderMode.Normal) {
                // The cast truncates the animated float, so 2.9 counts as stage 2 and 3.0 as stage
                // 3.
                var soundStage = (int)item.Configuration.ParamAnimator.Read("soundStage", animation, animationCycle);

                this._soundEmitter.Render(playerPosition, renderOrigin, renderMode);
                // Stages 1 and 2 clear both flags so the next swing can play its sounds again;
                // without them each sound would play only once.
                if (soundStage == 1 || soundStage == 2) {
                    this._wooshPlayed = false;
                    this._hitPlayed = false;
                } else if (soundStage == 3 && !this._wooshPlayed) {
                    this._soundEmitter.EmitOneOf("dornenor.sounds.LongWoosh");
                    this._wooshPlayed = true;
                } else if (soundStage == 4 && !this._hitPlayed) {
                    this._soundEmitter.EmitOneOf("dornenor.sounds.HoeSoil");
                    this._hitPlayed = true;
                }
            }

            var itemOffset = item.Configuration.UsageOffset;
            // Left-handed use mirrors the in-hand offset across Z.
            if (leftHanded) itemOffset.Z *= -1.0f;
            // Order matters: offset, rotation, scale, then the item matrix, then the render-origin
            // shift, and last the caller's matrix.
            Matrix4F usageMatrix = Matrix4F.CreateTranslation(itemOffset);
            usageMatrix = usageMatrix.Multiply(ref item.Configuration.RotationMatrix);
            usageMatrix = usageMatrix.Scale(item.Configuration.InHandScale);
            usageMatrix = usageMatrix.Multiply(ref itemMatrix);
            usageMatrix = usageMatrix.Translate(renderDelta);

            Matrix4F localMatrix = usageMatrix.Multiply(ref matrix);
            item.Configuration.InHandDrawable.Render(graphics, ref localMatrix);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // The sound emitter is disposed only on explicit disposal, not from a finalizer.
            if (disposing) this._soundEmitter.Dispose();
        }
    }
}
