/*
 * Client painter for signs: it draws no geometry and shows the sign text as a name tag. When the
 * player's keyword-tag setting is on, BeforeRender creates the tag once. It then places the tag
 * each frame at the logic's text location with the stored text, angle and size. Turning the
 * setting off disposes the tag, as does Dispose.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.TileStates.Sign {
	internal class SignTileStateEntityPainter : EntityPainter {
		private NameTag _nameTag;
		
		public override void RenderUpdate(Timestep timestep, Entity entity,
            AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController,
            EntityUniverseFacade facade) {
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity,
            AvatarController avatarController, EntityUniverseFacade facade) {
		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity,
            AvatarController avatarController, Timestep renderTimestep) {
			var logic = entity.Logic as SignTileStateEntityLogic;

            if (ClientContext.PlayerFacade.ShowCraftingKeywordTags) {
                if (_nameTag == null) {
                    _nameTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
                }

                _nameTag.Setup(logic.SignTextLocation(), Vector3D.Zero, logic.Data.Text, false, false, false, false, "", "");
                // Width is passed 100 wider than the stored sign width; height is passed as
                // stored.
                _nameTag.SetOverrides(false, true, logic.Data.Angle, "t", logic.Data.Width + 100, logic.Data.Height);

            } else if (!ClientContext.PlayerFacade.ShowCraftingKeywordTags && _nameTag != null) {
                _nameTag.Dispose();
                _nameTag = null;
            }
        }

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) { }

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) { }

		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (_nameTag != null) {
					_nameTag.Dispose();
					_nameTag = null;
				}
			}
		}
	}
}
