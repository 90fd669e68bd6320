/*
 * Draws a shipping dock with a name tag above it showing its sales value and owner. The tag is
 * registered on the first render and released on dispose.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates {
	internal sealed class ShippingDockTileStateEntityPainter : DockTileStateEntityPainter {
		private NameTag _nameTag;
		private readonly string _unclaimedName;
		private string _cachedCaption;
		private int _cachedSalesValue;
		private string _cachedOwned;

		public ShippingDockTileStateEntityPainter(ShippingDockTileStateEntityBuilder builder) : base(builder) {
			// Animation resolved once by the builder's Load.
			ParamAnimation = builder.ParamAnimator;
			_unclaimedName = ClientContext.LanguageDatabase.GetTranslationString("dornenor.shipping.dock.unclaimed");
		}

		public override void BeforeRender(DeviceContext graphics, Vector3D renderOrigin, Entity entity, AvatarController avatarController, Timestep renderTimestep) {
			if (_nameTag == null) {
				_nameTag = ClientContext.NameTagRenderer.RegisterNameTag(entity.Id);
			}

			var logic = entity.Logic as ShippingDockTileStateEntityLogic;

			string ownerName;

			// An unclaimed box shows the translated unclaimed label instead of a stored owner
			// name.
			if (logic.Owner == "unclaimed")
				ownerName = _unclaimedName;
			else
				ownerName = logic.OwnerName;

			// The caption string is rebuilt only when the owner text or sales value changes; a
			// sales value of 120 gives 120, a colon, then the owner name.
			if (ownerName != _cachedOwned || logic.SalesValue != _cachedSalesValue) {
				_cachedOwned = ownerName;
				_cachedSalesValue = logic.SalesValue;
				_cachedCaption = IntegerStrings.ToString(logic.SalesValue) + " : " + ownerName;
			}

			_nameTag.Setup(logic.GetBottomCenter() + logic.NameTagLocation.ToVector3D(), Constants.NameTagDefaultOffset, _cachedCaption, false, true, false, false);

			base.BeforeRender(graphics, renderOrigin, entity, avatarController, renderTimestep);
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (disposing) {
				// Disposal clears the field so a later dispose does not release the tag twice.
				if (_nameTag != null) {
					_nameTag.Dispose();
					_nameTag = null;
				}
			}
		}
	}
}
