/*
 * Drives a merchant's behaviour each tick and on click. The merchant stands still, waves at and
 * faces the nearest player within 8 units, and runs dialogue as coroutines on the owning
 * MerchantEntityLogic. Dialogue state lives in two places: general dialogue goes in the logic's
 * InstinctData, while a murmur dialogue found for the player goes only in _data and is marked by
 * _keepPlayingDialogue. GetData picks or builds the state, and Update and InteractClick advance it
 * by starting Interact coroutines. While a conversation is active, the player's dialogue timeout
 * keeps being refreshed.
 */
using Plukit.Base;
using Dornenor.Behavior.Conversation;
using Dornenor.Effects;
using Dornenor.Logic;
using Dornenor.Merchants;
using Dornenor.Player;

namespace Dornenor.Behavior.Entities {
	public class MerchantDefaultInstinct : IMerchantEntityInstinct {
		/// <summary>
		/// Id of the player already waved at. It is reset to the null id when nobody is in range,
		/// so a player who leaves and returns is greeted again. While any player stays in range
		/// there is no second wave, even if the nearest player changes.
		/// </summary>
		private EntityId _greeted;
		private readonly string _dialogueCode;
		private readonly MerchantDefinition _merchant;
		/// <summary>
		/// While set, Update keeps polling _data and pushing the player's dialogue timeout forward.
		/// It is cleared once the dialogue ends or the player is missing or disposed.
		/// </summary>
		private bool _updatePlayerDialogueTimeout;
		private DialogueState _data;

		/// <summary>
		/// Set only when GetData starts a murmur dialogue. It tells InteractClick to continue _data
		/// instead of building new state.
		/// </summary>
		private bool _keepPlayingDialogue;
		private bool _prevPersonal;
		private bool _ignoreInteractions;

		public MerchantDefaultInstinct(string dialogue) {
			this._dialogueCode = dialogue;
		}

		public MerchantDefaultInstinct(MerchantDefinition merchant) {
			this._merchant = merchant;
			this._dialogueCode = "";
		}

		public string Kind() {
			return this.KindCode();
		}

		private string KindCode() {
			return "";
		}

		public void Update(MerchantEntityLogic logic, Entity entity, Timestep timestep, EntityUniverseFacade facade) {
			// Handles dialogue held in _data (murmur or undock): polls for a chosen option and
			// refreshes the timeout each tick so the conversation is not dropped while the player
			// reads.
			if(this._updatePlayerDialogueTimeout) {
				var player = this._data.PlayerEntity;
				if(player != null && !player.IsDisposed) {
					if(this._data.WaitingOnOptionChoice && this._data.PollPlayerChoice()) {
						logic.StartCoroutine(this._data.Interact().GetEnumerator());
					}

					if(this._data.DialogueOver) {
						this._updatePlayerDialogueTimeout = false;
					}
					
					player.PlayerEntityLogic.SetDialogueTimeout(timestep);
				} else {
					this._updatePlayerDialogueTimeout = false;
				}
			}

			// Shared dialogue in InstinctData is advanced only while its player is locked in
			// conversation.
			if(logic.InstinctData != null) {
				var instinctData = logic.InstinctData as DialogueState;
				if(instinctData != null && !instinctData.DialogueOver) {
					var player = instinctData.PlayerEntity;

					if(player != null && !player.IsDisposed) {
						if(player.PlayerEntityLogic != null && player.PlayerEntityLogic.LockedInConversation) {
							if(instinctData.WaitingOnOptionChoice && instinctData.PollPlayerChoice()) {
								logic.StartCoroutine(instinctData.Interact().GetEnumerator());
							}

							if(instinctData.DialogueOver) {
								this._updatePlayerDialogueTimeout = false;
							}

							player.PlayerEntityLogic.SetDialogueTimeout(timestep);
						}
					}
				}
			}

			// A zero intent velocity keeps the merchant standing in place every tick.
			entity.Physics.ApplyIntentVelocity3D(Vector3D.Zero);
			var player2 = facade.FindNearestEntityInRange(
				entity.Physics.Position, 8.0f,
				p => p.Logic is PlayerEntityLogic);
			if(player2 == null) {
				logic.SetLookAt(EntityId.NullEntityId);
				this._greeted = EntityId.NullEntityId;
			} else {
				var plogic = player2.PlayerEntityLogic;
				// Returning here skips both the wave and the look-at update, so the merchant keeps
				// whatever target it last had.
				if(plogic.NPCsDontStare) {
					return;
				}

				if(this._greeted == EntityId.NullEntityId) {
					BaseEffects.Emote(entity, GameContext.EmoteDatabase.Get("dornenor.emote.Wave"));
					this._greeted = player2.Id;
				}
				logic.SetLookAt(player2.Id);
			}
		}

		public void InteractClick(MerchantEntityLogic logic, Entity entity, Timestep step, EntityUniverseFacade facade) {
			logic.SetLookAt(entity.Id);

			// A finished murmur dialogue falls back to fresh general dialogue. An unfinished one
			// is resumed unless interactions are being ignored.
			if(this._keepPlayingDialogue) {
				if(this._data.DialogueOver) {
					this._keepPlayingDialogue = false;
					logic.StartCoroutine(this.GetData(logic, entity, true, true).Interact().GetEnumerator());
				} else {
					if(!this._ignoreInteractions) logic.StartCoroutine(this._data.Interact().GetEnumerator());
				}
			} else {
				logic.StartCoroutine(this.GetData(logic, entity, true, true).Interact().GetEnumerator());
			}
		}

		private DialogueState GetData(MerchantEntityLogic logic, Entity player, bool personal, bool includeMurmurs) {
			var data = logic.InstinctData as DialogueState;

			// Existing state is reused unless there is none, it has finished, or the previous
			// state was personal and a non-personal one is now wanted.
			if(data == null || (this._prevPersonal && !personal) || data.DialogueOver) {
				if(includeMurmurs && player.PlayerEntityLogic != null) {
					string murmurCode;
					// A murmur registered for this merchant's id takes priority. It is returned
					// without touching InstinctData.
					if(player.PlayerEntityLogic.MurmurDialogueCollection.TryGetMurmurDialogue(logic._entity.Id, out murmurCode)) {
						data = new DialogueState(logic, player, "merchant", murmurCode);
						this._prevPersonal = personal;
						this._updatePlayerDialogueTimeout = true;
						Logger.WriteLine("Setting update player timeout.");
						this._data = data;
						this._keepPlayingDialogue = true;
						this.ResumeInteractions();
						return data;
					}
				}

				// Without a merchant definition the single dialogue code is used. Otherwise
				// personal requests get Dialogue and others get GenericDialogue.
				if(this._merchant == null) {
					data = new DialogueState(logic, player, "merchant", this._dialogueCode);
				} else {
					data = new DialogueState(logic, player, "merchant", personal ? this._merchant.Dialogue : this._merchant.GenericDialogue);
				}
				this._keepPlayingDialogue = false;
				logic.InstinctData = data;
				this._prevPersonal = personal;
				this.ResumeInteractions();
			}

			return data;
		}

		/// <summary>
		/// Only the kind string is written, and Restore reads nothing back, so dialogue progress
		/// does not survive a save.
		/// </summary>
		public void Store(MerchantEntityLogic logic, Blob blob) {
			blob.SetString("kind", this.Kind());
		}

		public void StorePersistenceData(MerchantEntityLogic logic, Blob blob) {
			this.Store(logic, blob);
		}

		public void Restore(MerchantEntityLogic logic, Blob blob) {
		}

		public bool IsSwitchable() {
			return true;
		}

		public void Stop(MerchantEntityLogic logic) {
			logic.SetLookAt(EntityId.NullEntityId);
		}

		public void Bind(MerchantEntityLogic villagerEntityLogic, Blob config) {

		}

		public void Notify(MerchantEntityLogic logic, Entity player, MerchantNotificationType thread) {
			// Undock is the only non-personal notification. Murmurs are excluded here, and the
			// state jumps to the thread named by GetThread (for example, Sell starts "Sell").
			// RestartCoroutine drops any dialogue coroutine already queued.
			var personalDialogue = thread != MerchantNotificationType.Undock;
			this._data = this.GetData(logic, player, personalDialogue, false);
			this._data.RestartDialog(thread.GetThread());
			logic.RestartCoroutine(this._data.Interact().GetEnumerator());
			if(!personalDialogue) {
				this._updatePlayerDialogueTimeout = true;
				Logger.WriteLine("Setting update player timeout.");
			}
		}

		public void IgnoreInteractions() {
			this._ignoreInteractions = true;
		}

		public void ResumeInteractions() {
			this._ignoreInteractions = false;
		}
	}
}
