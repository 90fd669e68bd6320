/*
 * Keeps one entity's floating label: name, say text, icons and a petal or starbit flair, drawn
 * from a texture region owned by NameTagRenderer. Changes made through Setup, Say, SetSayComplete
 * or binding a new tag id mark the tag invalidated. Update then pushes the content to the parent
 * with UpdateTag and, after say text was pushed, schedules its decay. Render asks the parent for
 * the tag's current texture region, rebuilds its quad when that region moves, and draws it with a
 * distance-based scale. Facing and depth-buffer handling change in map mode or when the entity is
 * the current conversation partner.
 */
using System;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.ValueSource;

namespace Dornenor.Rendering
{
    public sealed class NameTag : IDisposable
    {
        private readonly NameTagRenderer _parent;
        private bool _sayComplete = false;
        private string _displayName;
        private string _icon = "";
        private string _friendshipIcon = "";
        private bool _overrideFacing = true;
        private bool _overrideLineWrap = false;
        private float _overrideAngle = 0.0f;
        /// <summary>
        /// These overrides are handed to the parent on every UpdateTag.
        /// </summary>
        private string _overrideBackground = "f";
        private int _overrideWidth = 0;
        private int _overrideHeight = 0;
        private TextureVertexDrawable _drawable;
        /// <summary>
        /// Set whenever the parent's copy of the tag content is stale, and cleared only once
        /// content is pushed or there is nothing to push.
        /// </summary>
        private bool _invalidated;
        private Vector4F _textureRegion;
        private string _sayText;
        /// <summary>
        /// Default value means no pending decay. Otherwise it is the step at which say text is
        /// cleared.
        /// </summary>
        private Timestep _textDecayStep;
        private bool _petalDisplay;
        private bool _starBitDisplay;
        private bool _typeWriter;

        public NameTag(NameTagRenderer nameTagRenderer, EntityId owner)
        {
            _parent = nameTagRenderer;
            _invalidated = true;
            // A TagId of -1 means the tag has no slot in the parent yet, so nothing can be pushed
            // or rendered.
            TagId = -1;
            _displayName = "";
            _sayText = "";
            Owner = owner;
        }

        public EntityId Owner { get; private set; }

        internal int TagId { get; private set; }

        public Vector3D Position { get; private set; }

        public Vector3D ScreenSpaceOffset { get; private set; }

        public bool LocalPlayer { get; private set; }

        public bool UseInMapMode { get; private set; }

        public void Dispose()
        {
            _parent.Unregister(this);

            if (_drawable != null)
            {
                _drawable.Dispose();
                _drawable = null;
            }
        }

        public void UpdateDisplayName(string name)
        {
            _displayName = name;
        }

        public void SetOverrides(bool facing = true, bool lineWrap = false, float angle = 0.0f, string overrideBg = "f", int width = 100, int height = 100)
        {
            _overrideFacing = facing;
            _overrideLineWrap = lineWrap;
            _overrideAngle = angle;
            _overrideBackground = overrideBg;
            _overrideWidth = width;
            _overrideHeight = height;
        }

        public void Setup(Vector3D position, Vector3D screenSpaceOffset, string displayName, bool localPlayer, bool petalDisplay, bool useInMapMode, bool starbitDisplay, string icon = "", string friendshipIcon = "")
        {
            // Only content that appears in the tag texture triggers a redraw. Position, screen
            // offset and map-mode use are stored without invalidating.
            if (_petalDisplay != petalDisplay || LocalPlayer != localPlayer || displayName != _displayName || icon != _icon || friendshipIcon != _friendshipIcon || _starBitDisplay != starbitDisplay) _invalidated = true;

            _petalDisplay = petalDisplay;
            _starBitDisplay = starbitDisplay;

            Position = position;
            ScreenSpaceOffset = screenSpaceOffset;
            LocalPlayer = localPlayer;
            UseInMapMode = useInMapMode;
            _displayName = displayName;
            _icon = icon;
            _friendshipIcon = friendshipIcon;
        }

        public void Update(Timestep step)
        {
            if (_displayName == null) return;

            // Once pushed say text reaches its decay step, it is cleared and re-pushed. Typewriter
            // text never decays here.
            if (!_invalidated && !_textDecayStep.IsNull() && _textDecayStep <= step && !_typeWriter)
            {
                _invalidated = true;
                _sayText = "";
            }

            if (_invalidated)
            {
                // Without a slot, an empty say text lets the tag count as up to date. Pending say
                // text keeps it invalidated until a tag id is bound.
                if (TagId == -1)
                {
                    if (_sayText.IsNullOrEmpty())
                    {
                        _textDecayStep = default(Timestep);
                        _invalidated = false;
                    }
                }
                else
                {
                    // Starbit wins over petal when both flags are set.
                    var flair = _starBitDisplay ? "starbit" : _petalDisplay ? "petal" : "null";

                    // If the parent refuses the update, _invalidated stays set and the push is
                    // retried on the next Update. On success with say text present, the text
                    // decays ChatTextHideInterval after this step.
                    if (_parent.UpdateTag(TagId, _displayName, _sayText, flair, _typeWriter.ToString(), _sayComplete.ToString(), _icon, _friendshipIcon, _overrideLineWrap, _overrideBackground, _overrideWidth, _overrideHeight))
                    {
                        if (_sayText.IsNullOrEmpty()) _textDecayStep = default(Timestep);
                        else _textDecayStep = step + Constants.ChatTextHideInterval;

                        _invalidated = false;
                    }
                }
            }
        }

        public void Render(DeviceContext graphics, Vector3D playerOrigin, Vector3F cameraOffset, AvatarController avatarController)
        {
            var mapMode = ClientContext.PlayerFacade.RenderHeadsInMapMode;
            // In map mode, only tags set up with useInMapMode are drawn.
            if (mapMode && !UseInMapMode) return;

            var adjustedPosition = (Position - playerOrigin).ToVector3F();
            var heading = new Vector2F(adjustedPosition.X, adjustedPosition.Z);
            
            // A tag straight above or below the player origin has no horizontal heading and is not
            // drawn. The same happens when the parent has no region for TagId.
            if (heading.LengthSquared() > 0)
            {
                Vector4F tagRegion;
                if (!_parent.FetchTagTextureRegion(TagId, out tagRegion))
                    return;

                // The quad is rebuilt only when the parent has moved the tag's texture region. The
                // pull-in that follows keeps length L as min(L, max(2, L − 0.5)), so 10 becomes
                // 9.5, 2.3 becomes 2, and 1.5 stays 1.5.
                if (tagRegion != _textureRegion) { BuildDrawable(tagRegion); }

                // adjust tag position towards camera to avoid clipping issues
                adjustedPosition = adjustedPosition.Normalized() * Math.Min(adjustedPosition.Length(), Math.Max(2.0f, adjustedPosition.Length() - 0.5f));

                float pitch = 0.0f;
                var rotate = _overrideAngle;

                var scale = 1.0f;

                if (mapMode)
                {
                    scale = Constants.NameTagMapModeScale;
                }
                else {
                    // Measures distance from the camera point, which is the player origin plus the
                    // camera offset. t maps the near..far distance range to 0..1; with near 5 and
                    // far 25, a distance of 15 gives t = 0.5.
                    var d = (float)(Position - (playerOrigin + cameraOffset.ToVector3D())).Length();
                    var t = (d - Constants.NameTagScaleNearDist) / (Constants.NameTagScaleFarDist - Constants.NameTagScaleNearDist);
                    var distanceScale = MathHelper.Clamp(t, 0.0f, 1.0f);
                    // SmoothStep eases t into 0..1, and facing tags use that to blend from the
                    // near scale to the far scale. Non-facing tags always use the far scale.
                    distanceScale = MathHelper.SmoothStep(0.0f, 1.0f, t);
                    if (_overrideFacing) scale = MathHelper.Lerp(Constants.NameTagScaleNear, Constants.NameTagScaleFar, distanceScale);
                    else scale = Constants.NameTagScaleFar;
                }

                // The scale computed above goes to ValueContainer.Read as the Y of the value
                // passed for "scale", and the Y of the result is the scale actually used.
                scale = ValueContainer.Read("scale", new Vector3F(0, scale, 0)).Y;

                if (ClientContext.PlayerFacade.CurrentConversationPartner == Owner && avatarController.Camera.LookingThroughEyes() || mapMode)
                {
                    var delta = (Position + ScreenSpaceOffset) - (playerOrigin + cameraOffset.ToVector3D());
                    if (_overrideFacing)
                    {
                        pitch = (float)Math.Asin(delta.Y / delta.Length());
                        rotate = new Vector2F((float)delta.X, (float)delta.Z).ToAngle();
                    }
                }
                else {
                    if (_overrideFacing)
                    {
                        pitch = (float)Math.Asin(adjustedPosition.Y / adjustedPosition.Length());
                        rotate = heading.ToAngle();
                    }
                }

                // The depth test and depth writes are turned off for the conversation partner's
                // tag and in map mode.
                if (ClientContext.PlayerFacade.CurrentConversationPartner == Owner || mapMode) graphics.DepthBuffer(false, false);
                // Pushes the tag toward the viewer in depth while it is drawn. The bias is reset
                // to 0 afterwards.
                graphics.SetShaderValue("xZBias", 1.0f);


                // Magic
                var view = avatarController.Camera.TrueCameraForward().ToVector3D();
                // When the camera looks almost straight up or down, its horizontal components are
                // tiny and their signs are taken from the camera up vector. Looking up, they are
                // set opposite in sign to up; looking down, they match it. The Y flip then gives
                // the heading whose matrix aligns the tag with the view.
                if (Math.Abs(view.X) < 0.0005 && Math.Abs(view.Z) < 0.0005)
                {
                    var up = avatarController.Camera.CameraUp();
                    if (view.Y > 0)
                    {
                        if ((up.X > 0 && view.X > 0) || (up.X < 0 && view.X < 0)) view.X = -view.X;
                        if ((up.Z > 0 && view.Z > 0) || (up.Z < 0 && view.Z < 0)) view.Z = -view.Z;
                    }
                    else
                    {
                        if ((up.X > 0 && view.X < 0) || (up.X < 0 && view.X > 0)) view.X = -view.X;
                        if ((up.Z > 0 && view.Z < 0) || (up.Z < 0 && view.Z > 0)) view.Z = -view.Z;
                    }
                }
                view.Y = -view.Y;
                Heading viewHeading = Heading.FromVector(view);
                var magicMatrix = viewHeading.ToMatrix();


                // Map mode: scale, shift by the map-mode offset, align with the camera view, then
                // move to the pulled-in position.
                if (mapMode)
                {
                    var tagMatrix = Matrix4F.CreateScale(scale);
                    tagMatrix = tagMatrix.Translate(Constants.NameTagMapModeOffset);
                    tagMatrix = tagMatrix.Multiply(ref magicMatrix);
                    var worldMatrix = tagMatrix.Translate(adjustedPosition);
                    _drawable.Render(graphics, ref worldMatrix);
                }
                else {
                    // Fixed angle: scale, apply the full screen offset, pitch about X, turn by the
                    // override angle plus π about Y, then place.
                    if (!_overrideFacing)
                    {
                        var tagMatrix = Matrix4F.CreateScale(scale);
                        tagMatrix = tagMatrix.Translate(ScreenSpaceOffset);
                        tagMatrix = tagMatrix.RotateUnitX(pitch);
                        tagMatrix = tagMatrix.Rotate(rotate + (float)Math.PI, Vector3F.UnitY);
                        var worldMatrix = tagMatrix.Translate(adjustedPosition);
                        _drawable.Render(graphics, ref worldMatrix);
                    }
                    else {
                        // Facing tags align with the camera view and keep only the Y part of the
                        // screen offset.
                        var tagMatrix = Matrix4F.CreateScale(scale);
                        tagMatrix = tagMatrix.Multiply(ref magicMatrix);
                        tagMatrix = tagMatrix.Translate(new Vector3F(0, ScreenSpaceOffset.ToVector3F().Y, 0));
                        var worldMatrix = tagMatrix.Translate(adjustedPosition);
                        _drawable.Render(graphics, ref worldMatrix);
                    }
                }

                graphics.SetShaderValue("xZBias", 0.0f);
                if (ClientContext.PlayerFacade.CurrentConversationPartner == Owner) graphics.DepthBuffer(true, true);
            }
        }

        /// <summary>
        /// Builds a quad one unit tall that rests on its anchor with its bottom edge at y = 0. It
        /// is centred horizontally, and the bottom vertices sample W and the top ones sample Y. Any
        /// previous drawable is disposed first.
        /// </summary>
        private void BuildDrawable(Vector4F textureRegion)
        {
            _textureRegion = textureRegion;

            if (_drawable != null)
            {
                _drawable.Dispose();
                _drawable = null;
            }

            var vertices = new TextureVertex[4];

            vertices[0].Color = Color.White;
            vertices[1].Color = Color.White;
            vertices[2].Color = Color.White;
            vertices[3].Color = Color.White;

            // The width is eight times the reserved aspect ratio, so a 256 by 64 reservation gives
            // 256 / 8 = 32 units across.
            var width = (float)(NameTagRenderer.ReservedSize.X / (NameTagRenderer.ReservedSize.Y / 8.0));

            vertices[0].Position = new Vector3F(-width * 0.5f, 0, 0);
            vertices[1].Position = new Vector3F(-width * 0.5f, 1, 0);
            vertices[2].Position = new Vector3F(+width * 0.5f, 1, 0);
            vertices[3].Position = new Vector3F(+width * 0.5f, 0, 0);

            vertices[0].Texture = new Vector2F(textureRegion.X, textureRegion.W);
            vertices[1].Texture = new Vector2F(textureRegion.X, textureRegion.Y);
            vertices[2].Texture = new Vector2F(textureRegion.Z, textureRegion.Y);
            vertices[3].Texture = new Vector2F(textureRegion.Z, textureRegion.W);

            _drawable = new TextureVertexDrawable(vertices, 4);
        }

        public void UnbindTag()
        {
            // Releases the slot in the parent as well as locally. Reset, by contrast, only forgets
            // the id.
            if (TagId == -1) return;
            _parent.UnbindTag(TagId);
            TagId = -1;
        }

        public void BindTagId(int tagId)
        {
            // Rebinding to the same id does nothing. A new id invalidates the tag so its content
            // is pushed into the new slot.
            if (TagId == tagId) return;
            TagId = tagId;
            _invalidated = true;
        }

        public void Reset()
        {
            // Does nothing when there is neither say text nor a bound slot.
            if (_sayText.IsNullOrEmpty() && TagId == -1) return;
            _invalidated = true;
            _sayText = "";
            _textDecayStep = default(Timestep);
            TagId = -1;
            // Width and height become 0 here, while SetOverrides called without arguments uses
            // 100.
            SetOverrides(true, false, 0.0f, "f", 0, 0);
        }

        public void Say(string sayText, bool typeWriter, EntityId target)
        {
            // A new line resets the completion flag and invalidates the tag. With typeWriter set,
            // the text is kept until another Say or a Reset.
            _sayText = sayText;
            _invalidated = true;
            _typeWriter = typeWriter;
            _sayComplete = false;

            // Only non-empty lines addressed to the local player are echoed to chat, prefixed with
            // the NPC text colour. The blob is deallocated right after the chat call.
            if (ClientContext.PlayerFacade.IsLocalPlayer(target) && !string.IsNullOrEmpty(sayText))
            {
                Blob sayBlob = BlobAllocator.Blob(true);
                sayBlob.SetString("nick", _displayName);
                sayBlob.SetString("message", Constants.NPCTextColour + sayText);
                ClientContext.OverlayController.Chat.ReceiveEntitySay(sayBlob, true);
                Blob.Deallocate(ref sayBlob);

                // A new line from the current conversation partner also asks the dialogue options
                // to hide their progress hint.
                if (ClientContext.PlayerFacade.CurrentConversationPartner == Owner)
                    ClientContext.OverlayController.DialogueOptions
                        .RequestDialogueProgressHintHide();
            }
        }

        public void SetSayComplete()
        {
            // Completion invalidates the tag once per Say. Repeated calls are ignored until the
            // next Say clears the flag.
            if (_sayComplete) return;
            _sayComplete = true;
            _invalidated = true;
        }
    }
}
