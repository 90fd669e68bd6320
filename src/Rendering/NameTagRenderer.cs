/*
 * Draws floating name tags from a browser page that renders into a texture holding NameTagLimit
 * slots. Tags register here, and each Update sorts them nearest first, giving the free slot
 * indices to the closest eligible tags and unbinding the rest. Slot indices come back only through
 * the page's releaseTag callback and are refilled by Reset when the page becomes ready. Show loads
 * the page, Update polls it until it is ready, and until then tags stay unbound and tag calls do
 * nothing. Draw records the player origin and heading that the next Update sorts by.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Plukit.Base;
using Dornenor.Browser;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;

namespace Dornenor.Rendering {
    public sealed class NameTagRenderer : IDisposable {
        /// <summary>
        /// The surface texture is shared by NameTagLimit tags stacked vertically, so each slot gets
        /// 2240 / 8 = 280 pixels of height.
        /// </summary>
        public static Vector2I ReservedSize = new Vector2I(480, 2240);

        internal const int NameTagLimit = 8;

        private readonly BrowserRenderSurface _surface;
        private readonly List<NameTag> _tags = new List<NameTag>();
        /// <summary>
        /// Slot indices not bound to any tag; it starts with 0 to 7.
        /// </summary>
        private readonly Queue<int> _freeIndex = new Queue<int>();
        private readonly NameTagComparer _comparer = new NameTagComparer();

        /// <summary>
        /// Set once by the first Show; Update does not poll the surface before then.
        /// </summary>
        private bool _initialized;
        private bool _surfaceReady;
        private Vector3D _origin;
        private Heading? _heading;

        public NameTagRenderer() {
            _surface = new BrowserRenderSurface(false);
            // The page returns a slot index as an invariant-culture integer string.
            _surface.RegisterCallback("releaseTag", s => ReleaseTag(int.Parse(s, CultureInfo.InvariantCulture)));
            _surface.RegisterCallback("notifyTypewriterComplete", s => NotifyTypeWriterComplete(int.Parse(s, CultureInfo.InvariantCulture)));
            _surface.DisableUserInput();

            for(int i = 0; i < NameTagLimit; i++) {
                _freeIndex.Enqueue(i);
            }
        }

        private void ReleaseTag(int tagId) {
            // Releases that arrive before the page is ready are dropped, because Reset refills the
            // full set of indices at that point.
            if(_surfaceReady) {
                _freeIndex.Enqueue(tagId);
            }
        }

        private void NotifyTypeWriterComplete(int tagId) {
            // NullEntityId is passed on when no registered tag holds the slot.
            EntityId entityId = EntityId.NullEntityId;
            foreach(NameTag tag in _tags) {
                if(tag.TagId == tagId) {
                    entityId = tag.Owner;
                    break;
                }
            }

            ClientContext.PlayerFacade.NotifyTypeWriterComplete(entityId);
        }


        public void Update(Timestep step, AvatarController avatarController) {
            if(_surfaceReady) {
                // Origin and heading come from the last Draw, so sorting follows the previous
                // frame's view; a null heading keeps the comparer's previous one.
                _comparer.Origin = _origin;
                if(_heading.HasValue) _comparer.Heading = _heading.Value.ToVector();
                _tags.Sort(_comparer);

                int index = 0;
                foreach(NameTag tag in _tags) {
                    if(tag.LocalPlayer) {
                        tag.UnbindTag();
                    } else if(!tag.UseInMapMode && ClientContext.PlayerFacade.RenderHeadsInMapMode) {
                        tag.UnbindTag();
                    } else {
                        // Only the first NameTagLimit eligible tags in distance order keep or
                        // receive a slot; a tag without one waits when the free queue is empty.
                        if(index < NameTagLimit) {
                            if(tag.TagId == -1) {
                                if(_freeIndex.Count > 0)
                                    tag.BindTagId(_freeIndex.Dequeue());
                            }
                        } else {
                            tag.UnbindTag();
                        }

                        index++;
                    }

                    tag.Update(step);
                }

                // Reversing leaves the list farthest first, which is the order Draw visits them.
                _tags.Reverse();
            } else {
                foreach(NameTag tag in _tags) {
                    tag.UnbindTag();
                }
            }

            if(!_initialized)
                return;

            _surface.Update();

            // The ready flag is set before Reset, so the tags and slots reset at the moment the
            // page can accept calls.
            if(_surface.PollPageBecameReady()) {
                _surfaceReady = true;
                Reset();
            }
        }

        public void Dispose() {
            _surface.Dispose();
        }

        private void Reset() {
            foreach(NameTag tag in _tags) {
                tag.Reset();
            }

            // The queue is emptied before refilling so no index is queued twice.
            if(_freeIndex.Count > 0)
                _freeIndex.Clear();
            for(int i = 0; i < NameTagLimit; i++)
                _freeIndex.Enqueue(i);
        }

        public void Cleanup() {
            _tags.Clear();
            Reset();
        }

        private sealed class NameTagComparer : IComparer<NameTag> {
            internal Vector3D Origin;

            public Vector3D Heading = Vector3D.UnitY;

            /// <summary>
            /// Sorts by squared distance, adding 10000 when the tag is behind the heading: a tag 20
            /// units behind scores 400 + 10000 = 10400 and ranks after a tag 90 units ahead at
            /// 8100.
            /// </summary>
            public int Compare(NameTag a, NameTag b) {
                Vector3D av = a.Position - Origin;
                Vector3D bv = b.Position - Origin;
                double aa = av.LengthSquared();
                double ba = bv.LengthSquared();

                double aDot = Vector3D.Dot(Heading, av);
                double bDot = Vector3D.Dot(Heading, bv);

                if(aDot < 0)
                    aa += 10000.0;
                if(bDot < 0)
                    ba += 10000.0;

                return aa.CompareTo(ba);
            }
        }

        public void Show(DeviceContext context) {
            if(!_initialized) {
                _initialized = true;
                _surface.Init(context, ReservedSize);
            }

            // Loading a page makes the surface unready until Update sees PollPageBecameReady, so
            // every slot is treated as free again.
            _surfaceReady = false;
            _surface.Load("chatbox.html");
            _surfaceReady = false;
            Reset();
            _surface.Enable();
        }

        public void Hide() {
            // Tags are dropped without being refilled into the slot queue; Reset runs when the
            // page next becomes ready.
            _tags.Clear();
            _surfaceReady = false;
            _surface.Disable();
        }

        public void SetActiveFont(string args) {
            _surface.CallFunction("setNewFont", args);
        }

        public void UpdateTexture(DeviceContext graphics) {
            if(!_surfaceReady) {
                return;
            }

            if(!Constants.ShowNameTags) {
                return;
            }

            // Camera mode hides tags unless advanced camera mode is on, matching the check in
            // Draw.
            if(Constants.CameraMode && !Constants.advancedCameraMode) {
                return;
            }

            _surface.UpdateTexture(graphics);
        }

        public void Draw(DeviceContext graphics, Vector3D playerOrigin, Vector3F cameraOffset, AvatarController avatarController) {
            if(!_surfaceReady) {
                return;
            }

            if(!Constants.ShowNameTags) {
                return;
            }

            if(Constants.CameraMode && !Constants.advancedCameraMode) {
                return;
            }

            // Stored for the next Update's sort even though the rest of the drawing depends on the
            // same checks above.
            _origin = playerOrigin;
            _heading = ClientContext.PlayerFacade.PlayerHeading;

            graphics.PushRenderState();
            graphics.PushShader();
            graphics.SetShader(graphics.GetShader("NameTag"));
            _surface.SetTexture(graphics);

            foreach(NameTag tag in _tags) {
                // Tags without a slot have nothing in the texture to draw.
                if(tag.TagId == -1) {
                    continue;
                }

                tag.Render(graphics, playerOrigin, cameraOffset, avatarController);
            }

            graphics.PopShader();
            graphics.PopRenderState();
        }

        public NameTag RegisterNameTag(EntityId owner) {
            NameTag nameTag = new NameTag(this, owner);
            _tags.Add(nameTag);
            return nameTag;
        }

        public void Unregister(NameTag nameTag) {
            // Only a bound tag asks the page to unbind; its index returns to the free queue only
            // when the page calls releaseTag.
            if(nameTag.TagId != -1)
                UnbindTag(nameTag.TagId);
            _tags.Remove(nameTag);
        }

        public bool UpdateTag(int tagId, string name, string emote, string colorString, string colorOffset, string entityPercent, string text, string iconSource, bool showUntilDone, string prefix, int bubbleTime, int playerTag) {
            if(!_surfaceReady) {
                return false;
            }

            // Besides the tag fields, the page receives the typewriter speed as
            // (int)(BaseChatSpeed / ChatSpeed), so a higher ChatSpeed gives a smaller number.
            _surface.CallFunction(
                "updateTag",
                IntegerStrings.ToString(tagId),
                name,
                emote,
                colorString,
                colorOffset,
                entityPercent,
                text,
                IntegerStrings.ToString((int)(Constants.BaseChatSpeed / Constants.ChatSpeed)),
                iconSource,
                showUntilDone.ToString(),
                prefix,
                IntegerStrings.ToString(bubbleTime),
                IntegerStrings.ToString(playerTag)
            );

            return true;
        }

        public bool FetchTagTextureRegion(int tagId, out Vector4F textureRegion) {
            if(!_surfaceReady || tagId < 0) {
                textureRegion = default(Vector4F);
                return false;
            }

            // Gives the full width and the slot's vertical band: tagId 3 gives Y = 3 / 8 = 0.375
            // and W = 4 / 8 = 0.5.
            textureRegion = new Vector4F {
                X = 0,
                Z = 1,
                Y = tagId * 1.0f / NameTagLimit,
                W = (tagId + 1) * 1.0f / NameTagLimit
            };

            return true;
        }

        public void UnbindTag(int tagId) {
            if(!_surfaceReady) {
                return;
            }

            // A negative id throws only once the page is ready; before that the call returns
            // silently.
            if(tagId < 0)
                throw new Exception();

            _surface.CallFunction("unbindTag", IntegerStrings.ToString(tagId));
        }
    }
}
