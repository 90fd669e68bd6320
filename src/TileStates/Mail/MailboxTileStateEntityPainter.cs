/*
 * Draws a mailbox tile as one of two prebuilt frames, empty or full, chosen each frame by whether
 * the local player has unread mail. RenderUpdate reads configuration, variant and subvoxel offset
 * from MailboxTileStateEntityLogic and rebuilds both drawables only when one of them changes.
 * Render draws only after that setup has succeeded. A configuration that fails validation sets
 * _badSetup, which stops all further setup attempts for this painter.
 */
using System;
using System.Diagnostics;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.Tiles;

namespace Dornenor.TileStates.Mail {
	internal class MailboxTileStateEntityPainter : EntityPainter {
		/// <summary>
		/// Once set, RenderUpdate returns at once for the rest of the painter's life, so a bad
		/// configuration is never retried.
		/// </summary>
		private bool _badSetup;
		private bool _configured;
		private uint _variant;
		private TileConfiguration _configuration;
		private Vector3F _tileSubvoxelOffset;

		private Drawable _full;
		private Drawable _empty;

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
		}

        public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
			if (_badSetup) {
				return;
			}

			var tile = entity.Logic as MailboxTileStateEntityLogic;
			if (tile == null) {
				return;
			}

			var config = tile.GetTileConfig();
			// A change in configuration, variant or offset clears _configured, and the drawables
			// are rebuilt below.
			if (config != _configuration) _configured = false;

			var variant = tile.GetVariant();
			if (variant != _variant) _configured = false;

			var offset = tile.GetTileSubvoxelOffset();
			if (offset != _tileSubvoxelOffset) _configured = false;

			if (_configured)
				return;

			_variant = variant;
			_tileSubvoxelOffset = offset;
			_configuration = config;

			if (!config.UseCustomRendering) {
				_badSetup = true;
				// A tile without custom rendering disables the painter silently, and throws only
				// when a debugger is attached.
				if (Debugger.IsAttached) {
					throw new Exception("MailboxPainter for a non UseCustomRendering tile? " + config.Code);
				}
				return;
			}

            
			// The configuration must have exactly two alts: alt 0 becomes the empty frame and alt
			// 1 the full frame.
			if (config.AltsCount != 2) {
				_badSetup = true;
				throw new Exception("Mailbox config " + config.Code + " needs 2 frames (empty and full)");
			}

			for (uint i = 0; i < 2; i++) {
				var matrix = Matrix4F.Identity;
				try {
					ColorCorrection correction;
					// Each frame comes from the same variant with only its alt swapped, at the
					// tile's location and current offset.
					var drawable = config.GetDrawable(0, config.UpdateVariantWithNewAlt(variant, i), tile.GetLocation(), offset, ref matrix, out correction);
					// Only the translation row of the drawable's matrix is divided by 16; the rest
					// of the matrix is kept.
					matrix.M41 /= 16.0f;
					matrix.M42 /= 16.0f;
					matrix.M43 /= 16.0f;
					if (i == 0) _empty = drawable.Matrix(matrix);
					else _full = drawable.Matrix(matrix);
				} catch (Exception exception) {
					_badSetup = true;
					// The error is rethrown with the alt index and configuration code, and
					// _badSetup stops any later attempt.
					throw new Exception("Failed to update mailbox alt " + i + ": " + config.Code, exception);
				}
			}
			// Reached only when both frames were built, so Render never sees a half-built pair.
			_configured = true;
        }

		public override void Render(DeviceContext graphics, ref Matrix4F matrix, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep, RenderMode renderMode) {
			if (!_configured) return;

			var logic = entity.Logic as MailboxTileStateEntityLogic;
			// A lingering, done entity is not drawn.
			if (logic == null || logic.IsLingering()) {
				return;
			}

			// Only the normal render mode culls by player visibility at the bottom center; other
			// modes always draw.
			if (renderMode == RenderMode.Normal && !PlayerCanSee(logic.GetBottomCenter(), avatarController, renderTimestep, Constants.BaseRendererRadius)) {
				return;
			}

			// The tile position relative to the render origin is shifted by half a tile in x and z
			// and down half a tile in y, then combined with the incoming matrix.
			var position = (logic.Location.ToVector3D() - renderOrigin).ToVector3F() + new Vector3F(0.5f, -0.5f, 0.5f);
			var offsetMatrix = Matrix4F.CreateTranslation(position);
			var concatenatedMatrix = offsetMatrix.Multiply(ref matrix);

			// The full/empty choice depends on the local player's unread mail, not on this
			// mailbox, so every mailbox on the client shows the same frame.
			if (ClientContext.PlayerFacade.HasUnreadMail())
				_full.Render(graphics, ref concatenatedMatrix);
			else
				_empty.Render(graphics, ref concatenatedMatrix);
		}

		public override void StartEmote(Entity entity, Timestep renderTimestep, EmoteConfiguration emote) {
		}

		protected override void Dispose(bool disposing) {
		}
	}
}
