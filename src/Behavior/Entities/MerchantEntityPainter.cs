/*
 * Draws a merchant on the client as a character, taking design, outfit, name and animation
 * parameters from MerchantEntityLogic. ClientUpdate records each synced position into a history,
 * which ReadHistoricalData samples at the server-lag estimate. RenderUpdate asks the logic for a
 * look-at heading each frame; when there is one, it replaces the historical heading. RenderUpdate
 * also marks the name tag's speech complete when the logic asks for it.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Rendering;

namespace Dornenor.Behavior.Entities {
	public sealed class MerchantEntityPainter : CharacterPainter {
		private readonly EntityPositionHistory _history = new EntityPositionHistory();

		protected override CharacterAnimationParameters GetAnimationParameters(Entity entity) {
			return entity.MerchantEntityLogic.GetAnimationParameters();
		}

		public override void ClientUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
			this._history.UpdatePosition(
					timestep,
					entity.Physics.LatestUpdateTimestep,
					entity.Physics.Position,
					entity.Physics.Velocity,
					entity.Logic.Heading(),
					entity.Physics.StandingPosition,
					entity.Physics.Revision);
		}

		public override void ClientPostUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade) {
			
		}

		/// <summary>
		/// Look-at heading from the latest RenderUpdate, or null when the merchant has no valid
		/// target.
		/// </summary>
		private Heading? _headingOverride;

		public override void RenderUpdate(Timestep timestep, Entity entity, AvatarController avatarController, EntityUniverseFacade facade, int updateSteps) {
			base.RenderUpdate(timestep, entity, avatarController, facade, updateSteps);

			if(this._nameTag != null) {
				if(entity.MerchantEntityLogic.CompleteCurrentLine) this._nameTag.SetSayComplete();
			}

			Heading heading;
			var b = entity.Logic.DetermineClientSideHeading(facade, out heading);
			if(b) this._headingOverride = heading;
			else this._headingOverride = null;
		}

		protected override void SetupNameTag(Entity entity, Vector3D renderPos, Vector3D screenOffset) {
			this._nameTag.Setup(renderPos, screenOffset, this.DisplayName(entity), entity.Logic.IsLocallyControlled, false, false, false, "", "");
		}

		protected override void ReadHistoricalData(Entity entity, AvatarController avatarController, Timestep step, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing, out bool camera) {
			// Position comes from the history at the lag-adjusted step. The heading is then
			// replaced by the look-at heading if RenderUpdate found one.
			this._history.ReadHistoricalData(ClientContext.ServerLagEstimator.Sample(step), out position, out velocity, out heading, out standing);
			if(this._headingOverride.HasValue) heading = this._headingOverride.Value;
			camera = false;
		}

		protected override string DisplayName(Entity entity) {
			// Shows the translation of the name code, for example "dornenor.merchant.bob.name" for
			// display name "bob".
			return ClientContext.LanguageDatabase.GetTranslationString(entity.MerchantEntityLogic.GetNameCode());
		}

		protected override Dornenor.Player.CharacterDesign CharacterDesign(Entity entity) {
			return entity.MerchantEntityLogic.CharacterDesign();
		}

		protected override CharacterOutfit CharacterOutfit(Entity entity) {
			return entity.Inventory.GetOutfit();
		}
	}
}
