/*
 * Draws a lootable tile entity on the client. Effect updates and drawing go to a pooled
 * EffectRenderer, and a name tag is shown while the loot is looked at and still has loot.
 * BeforeRender registers the tag only when it is first needed, translates its text once at that
 * moment, and disposes the tag as soon as the show condition fails. Dispose releases the tag and
 * returns the renderer to its pool.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates
{
    internal sealed class LootableTileStateEntityPainter : EntityPainter
    {
        /// <summary>
        /// Comes from the EffectRenderer pool; Dispose both disposes it and releases it back to the
        /// pool.
        /// </summary>
        private EffectRenderer _effectRenderer = Allocator.EffectRenderer.Allocate();
        private NameTag _nameTag;
        /// <summary>
        /// Captured when the tag is created; a component change only shows up after the tag is
        /// disposed and recreated.
        /// </summary>
        private string _cachedNameTagTranslation;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._nameTag != null)
                {
                    this._nameTag.Dispose();
                    this._nameTag = null;
                }

                if (this._effectRenderer != null)
                {
                    this._effectRenderer.Dispose();
                    Allocator.EffectRenderer.Release(ref this._effectRenderer);
                }
            }
        }

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade, int updateSteps)
        {
            // Effects are positioned at the entity's physics position, which Construct places at
            // the tile centre.
            this._effectRenderer.RenderUpdate(timestep, entity.Effects, entity, this, facade, entity.Physics.Position);
        }

        public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade)
        {
        }

        public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade)
        {
        }

        public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity,
            AvatarController avatarController, Timestep renderTimestep)
        {
            var logic = entity.Logic as LootableTileStateEntityLogic;
            if (logic != null && ShowNameTag(logic))
            {
                if (_nameTag == null)
                {
                    _nameTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
                    // Chooses the text the same way AltInteractVerb does when a component exists,
                    // but a missing component falls back to the loot text.
                    if (logic.Component == null || string.IsNullOrEmpty(logic.Component.NametagTranslation))
                    {
                        _cachedNameTagTranslation = ClientContext.LanguageDatabase.GetTranslationString("looting.loot");
                    }
                    else
                    {
                        _cachedNameTagTranslation = ClientContext.LanguageDatabase.GetTranslationString(
                            logic.Component.IsTheft ? "looting.stealFrom" : logic.Component.NametagTranslation);
                    }
                }

                // The tag is anchored at GetBottomCenter every frame, so it follows the tile
                // offset once the logic has computed one.
                this._nameTag.Setup(logic.GetBottomCenter(), Constants.NameTagDefaultOffset,
                    this._cachedNameTagTranslation,
                    false, false, false, false, "", "");
            }
            else if (_nameTag != null)
            {
                _nameTag.Dispose();
                _nameTag = null;
            }
        }

        private static bool ShowNameTag(LootableTileStateEntityLogic logic)
        {
            // The tag shows only for loot that needs no totem or is activated, still has loot, and
            // is looked at this tick.
            return (logic.Component == null || !logic.Component.RequiresTotem || logic.IsActivated()) && logic.HasLoot() && logic.IsBeingLookedAt();
        }

        public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity,
            AvatarController avatarController, Timestep renderTimestep,
            RenderMode renderMode)
        {
            this._effectRenderer.Render(entity, this, renderTimestep, graphics, ref matrix, renderOrigin, renderMode);
        }

        public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote)
        {
        }
    }
}
