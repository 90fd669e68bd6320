/*
 * Wraps a QuestDefinition with player-facing actions, delegating cancelling, completion, rewards
 * and persistence to it.
 */
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Activities {
	public class Quest {
		private readonly QuestDefinition _definition;
		public Quest(QuestDefinition def) {
			_definition = def;
		}
		public void Cancel(PlayerEntityLogic pel) {
			_definition.ExpireQuest(pel);
		}
		public void Complete(PlayerEntityLogic pel) {
			_definition.CompleteQuest(pel);
		}
		public QuestDefinition GetDefintion() {
			return _definition;
		}
		public ItemStack GetReward() {
			return _definition.GetReward();
		}
		public bool HasExpired(int today, float phase) {
			// A quest expires at the wake-up phase of the day after ExpiryDate. With ExpiryDate
			// 10, day 10 never expires, day 11 expires once phase passes WakeUpTimePhase, and day
			// 12 onward always expires.
			if (today - 1 > _definition.ExpiryDate) return true;
			if (today > _definition.ExpiryDate) return phase > Constants.WakeUpTimePhase;
			return false;
		}

		public bool IsCompleteable(PlayerEntityLogic pel) {
			return _definition.Completable(pel);
		}
		public void StorePersistenceData(Blob blob) {
			_definition.Store(blob);
		}
	}
}
