/*
 * Each frame, copies the local avatar's render camera into matrices and vectors that other
 * renderers read. Update drives the avatar's camera with either the given control heading or the
 * player's peek heading. It then records forward, up, offsets, field of view, the entity position
 * used as render origin, and two look-through matrices. With no universe or no local avatar it
 * only sets NoCamera, so every other value keeps what the last successful Update wrote.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Rendering
{
    internal sealed class CameraController
    {
        /// <summary>
        /// ViewMatrix is the camera look-through applied to the matrix passed into Update.
        /// CameraMatrix is the same look-through applied to the identity.
        /// </summary>
        public Matrix4F ViewMatrix;
        public Matrix4F CameraMatrix;

        internal CameraController()
        {
            // Until the first successful Update, the render origin is zero, the view is the
            // identity and the field of view is the default constant.
            RenderOrigin = Vector3D.Zero;
            ViewMatrix = Matrix4F.Identity;
            FieldOfView = Constants.FieldOfView;
        }

        public Vector3D RenderOrigin { get; private set; }
        public Vector3F CameraOffset { get; private set; }
        public Vector3F CameraAdditionalOffset { get; private set; }
        public Vector3F CameraForward { get; private set; }
        public Vector3F CameraUp { get; private set; }
        public float FieldOfView { get; private set; }
        public bool NoCamera { get; private set; }

        public void Update(ref Matrix4F matrix, Timestep renderTimestep, Universe universe, bool rubberBanding, Heading cameraControl, AvatarController avatarController)
        {
            if (universe != null)
            {
                var avatar = universe.LocalAvatar();
                NoCamera = avatar == null;

                if (!NoCamera)
                {
                    PlayerEntityLogic player = avatar.PlayerEntityLogic;

                    // When the player reports a camera peek, its inverted heading replaces the
                    // caller's camera control for this frame.
                    if (player != null &&
                        player.ReadCamera(renderTimestep, out Vector3D _, out Heading peekPosition, out float _))
                    {
                        cameraControl = peekPosition.Invert();
                    }

                    PlayerEntityRenderCamera camera = avatarController.Camera;
                    camera.UpdateCamera(universe, cameraControl, avatar, avatarController, renderTimestep);

                    CameraForward = camera.TrueCameraForward();
                    CameraUp = camera.CameraUp();
                    CameraAdditionalOffset = camera.AdditionalOffset;
                    // Looks through the identity first to get the bare camera transform, then
                    // through the caller's matrix to get the view.
                    camera.CameraLookThrough(ref Matrix4F.Identity, out CameraMatrix);
                    CameraOffset = camera.CameraOffset();

                    camera.CameraLookThrough(ref matrix, out ViewMatrix);
                    RenderOrigin = camera.EntityPosition();
                    FieldOfView = camera.FieldOfView();
                }
            }
            else
            {
                NoCamera = true;
            }
        }
    }
}
