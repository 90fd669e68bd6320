/*
 * Held whistle whose blown state lasts as long as the player's emote animation. Control queues the
 * whistle action while main is held. BlowWhistle sets the flag and a timeout step from
 * EmoteDuration, and Update clears both once the step reaches the timeout. IsWhistleBlown exposes
 * the flag, and the interact verb is offered only for pets.
 */
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.EntityActions;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Gfx;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Translation;

namespace Dornenor.Items {
	public sealed class WhistleTool : Item {
		/// <summary>
		/// True between BlowWhistle and StopBlowing.
		/// </summary>
		private bool _whistle;
		private Timestep _blowTimeout;
		private readonly WhistleToolBuilder _builder;

		public WhistleTool(WhistleToolBuilder builder) : base(builder.Kind()) {
			_builder = builder;
		}

		public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
			// A null timeout means the whistle is not being blown; otherwise it stops on the first
			// update at or after the timeout.
			if (_blowTimeout.IsNull() || step < _blowTimeout) {
				return;
			}

			StopBlowing();
		}

		protected override void AssignFrom(Item item) {
			WhistleTool whistle = (WhistleTool)item;
			Configuration = whistle.Configuration;
		}

		public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {
			if (main.Down) {
				entity.Logic.ActionFacade.NextAction(WhistleEntityAction.KindCode());
			}
		}

		public bool IsWhistleBlown() {
			return _whistle;
		}

		public void BlowWhistle(string emote, Entity entity, Timestep step) {
			_whistle = true;
			// Example: blowing at step 1000 with an animation of length 500 times out at step
			// 1500.
			_blowTimeout = step + EmoteDuration(entity, emote);
		}

		public void StopBlowing() {
			_whistle = false;
			_blowTimeout = Timestep.Null;
		}

		public long EmoteDuration(Entity entity, string emote) {
			// Non-players get zero duration, so the whistle stops on the first update at or after
			// the blow step.
			if (entity.PlayerEntityLogic == null) {
				return 0;
			}

			EmoteConfiguration emoteConfiguration = GameContext.EmoteDatabase.Get(emote);
			// The duration comes from the animation set of the player's body type, so it can
			// differ between characters.
			BoneDefinition boneConfiguration = GameContext.AnimationDatabase.GetBoneDefinition(entity.PlayerEntityLogic.CharacterDesign().ResolveBodyType().BoneAnimations);
			long duration = boneConfiguration.AnimationDuration(emoteConfiguration.Animation);
			return duration;
		}

		public override ItemRenderer FetchRenderer() {
			return _builder.Renderer;
		}

		public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Collections.Vector3IMap<Tile> previews) {
			return false;
		}

		public override bool Same(Item item) {
			return item is WhistleTool && item.GetItemCode() == GetItemCode();
		}

		public override bool HasAssociatedToolComponent(Components components) {
			return false;
		}

		public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity, out string verb) {
			verb = null;
			if (!(lookedAtEntity.Logic is PetEntityLogic)) {
				return false;
			}
			verb = Configuration.InteractVerb;
			return true;
		}
	}
}
