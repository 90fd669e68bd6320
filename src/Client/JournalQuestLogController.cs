/*
 * Drives the quest journal page of the web overlay. It opens and closes the page, pushes quest
 * lists, quest details and daily quests to it, and forwards the page's requests to
 * ClientContext.PlayerFacade. _open follows the calls made from here, and _active follows the
 * overlay's show and hide callbacks. Quest details and daily quests are pushed in through
 * UpdateQuestInfo and UpdateDailyQuests, separately from the requests that SelectQuest and
 * RequestDailyQuests send out.
 */
namespace Dornenor.Client {
    using System.Collections.Generic;
    using Plukit.Base;
    using Dornenor.Journal;
    using Dornenor.Rendering;
    using Dornenor.Sky;

    public class JournalQuestLogController {
        private bool _open;
        private bool _active;

        /// <summary>
        /// Holds the last list given to UpdateQuests, so Show and Refresh can send it again.
        /// </summary>
        private List<JournalQuestEntry> _orderedQuests = new List<JournalQuestEntry>();

        public JournalQuestLogController() {
            Bind();
        }

        public bool IsOpen() {
            return _open;
        }

        public bool CaptureInput() {
            return _open || _active;
        }

        public bool PauseGame() {
            return _open || _active;
        }

        public bool IsVisible() {
            return _open && _active;
        }

        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;

            renderer.Bind("onShowQuestJournal", this.OnShow);
            renderer.Bind("onHideQuestJournal", this.OnHide);
            // hideAll_QuestJournal goes through the same Hide path as a close requested from game
            // code.
            renderer.Bind("hideAll_QuestJournal", HideAll);
            renderer.Bind("requestQuestInfo", SelectQuest);
            renderer.Bind("requestDailyQuests", RequestDailyQuests);
        }

        private void HideAll(string obj) {
            Hide();
        }

        public void Show() {
            if (_open) {
                return;
            }

            _open = true;
            // The list is sent before openQuestJournal is called, so the page already holds the
            // stored quests when it is told to open.
            SendQuestsToJournalOverlay();

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openQuestJournal", null, null, null, null, null, null);
        }

        private void OnShow(string arg) {
            _active = true;
        }

        public void Hide() {
            if (!_open) {
                return;
            }

            _open = false;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeQuestJournal", null, null, null, null, null, null);
        }

        private void OnHide(string arg) {
            if (!_active) {
                return;
            }

            _open = false;
            _active = false;
            // The dialogue look timer on ClientContext.UserInput is reset only when the overlay
            // had confirmed the page was shown.
            ClientContext.UserInput.ResetDialogueLookTimer();
        }

        /// <summary>
        /// If the page was open, Show runs again, which also resends the quest list; a closed
        /// journal stays closed.
        /// </summary>
        public void Refresh() {
            var restore = _open;
            Reset();
            if (restore) {
                Show();
            }
        }

        public void Reset() {
            _open = false;
            _active = false;
        }

        public void UpdateQuests(List<JournalQuestEntry> orderedQuests) {
            // Stores the caller's list itself rather than a copy, and sends it even while the
            // journal is closed.
            _orderedQuests = orderedQuests;

            SendQuestsToJournalOverlay();
        }

        private void SendQuestsToJournalOverlay() {
            var blob = Plukit.Base.BlobAllocator.Blob(true);
            var index = 0;

            // Walks the list backwards, so the last entry is stored under key "0". With quests A,
            // B and C, the blob holds C at "0", B at "1", A at "2", and count 3.
            for (var i = _orderedQuests.Count - 1; i >= 0; i--) {
                _orderedQuests[i].StoreForDisplay(blob.FetchBlob(Plukit.Base.IntegerStrings.ToString(index++)));
            }

            blob.SetLong("count", _orderedQuests.Count);

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("updateQuestJournalList", blob.ToString(), null, null, null, null, null);

            Plukit.Base.Blob.Deallocate(ref blob);
        }

        public void UpdateQuestInfo(List<JournalDialogueLine> lines, string polaroid) {
            var blob = Plukit.Base.BlobAllocator.Blob(true);
            for (var i = 0; i < lines.Count; i++) {
                lines[i].StoreForDisplay(blob.FetchBlob(Plukit.Base.IntegerStrings.ToString(i)));
            }

            blob.SetLong("count", lines.Count);
            // The polaroid key is left out when IsNullOrEmpty reports true.
            if (!polaroid.IsNullOrEmpty()) {
                blob.SetString("polaroid", polaroid);
            }

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("updateQuestJournalInfo", blob.ToString(), null, null, null, null, null);

            Plukit.Base.Blob.Deallocate(ref blob);
        }

        public void UpdateDailyQuests(List<DailyJournalQuestEntry> quests, DayNightCycle dayNightCycle) {
            var blob = Plukit.Base.BlobAllocator.Blob(true);
            for (var i = 0; i < quests.Count; i++) {
                // Unlike the quest list, dialogue lines and daily quests keep their list order,
                // with element i under key i. Each daily entry also receives dayNightCycle for its
                // display data.
                quests[i].StoreForDisplay(blob.FetchBlob(Plukit.Base.IntegerStrings.ToString(i)),dayNightCycle);
            }

            blob.SetLong("count", quests.Count);
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("updateQuestJournalDailies", blob.ToString(), null, null, null, null, null);

            Plukit.Base.Blob.Deallocate(ref blob);
        }

        private void RequestDailyQuests(string arg) {
            ClientContext.PlayerFacade.RequestDailyQuests();
        }

        private void SelectQuest(string arg) {
            // The overlay's argument is passed to PlayerFacade unchanged; this class does not
            // parse it.
            ClientContext.PlayerFacade.RequestJournalQuestEntry(arg);
        }

        public void SwitchQuestLogTab(string tab) {
            // An empty or missing tab name sends nothing to the overlay.
            if (tab.IsNullOrEmpty()) {
                return;
            }

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("switchQuestLogTab", tab, null, null, null, null, null);
        }
    }
}
