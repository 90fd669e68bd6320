/*
 * Tracks the achievement the player is working toward and drives the overlay panel that shows its
 * progress. The overlay picks an achievement by slot through "setActiveAchievement".
 * SetActiveAchievement records it along with the previous one and raises a changed flag. Other
 * code reads that flag through ActiveAchievementChanged and answers by passing a progress blob to
 * UpdateDisplay. UpdateDisplay replaces codes in the blob with translated text, caches the result
 * as JSON and sends it, and every Refresh sends the cache again. _open follows this side's Show
 * and Hide, and _active follows the overlay's open and hide callbacks.
 */
using System;
using System.Text;
using Plukit.Base;
using Dornenor.Achievements;
using Dornenor.Input;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Client {
    public class ActiveAchievementController {
        private bool _open;
        private bool _activeAchievementChanged;
        private bool _allUnlocked;
        /// <summary>
        /// Set by ResetToInitial, cleared by EndInitialReset, and read from outside this class.
        /// </summary>
        public bool InitialResetRequested { get; private set; }
        private AchievementConfiguration _prevAchievement;
        private AchievementConfiguration _activeAchievement;
        /// <summary>
        /// The JSON last built by UpdateDisplay. It is null until the first call, so RefreshData
        /// sends nothing before then.
        /// </summary>
        private string _cachedSetActiveAchievementData;
        private bool _active;

        public ActiveAchievementController() {
            Bind();
        }

        public void SetAllUnlocked() {
            // Once set, Refresh no longer reopens the panel. The flag is cleared only by
            // EndInitialReset.
            _allUnlocked = true;
            Hide();
        }

        public bool AllUnlocked() {
            return _allUnlocked;
        }

        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("setActiveAchievement", OnSetActiveAchievement);
            overlay.Bind("onActiveAchievementHide", OnHide);
            overlay.Bind("onActiveAchievementOpen", OnOpen);
        }

        private void OnHide(string args) {
            // Hide events are ignored until the overlay has reported the panel open with
            // onActiveAchievementOpen.
            if (!_active) {
                return;
            }
            _open = false;
            _active = false;
        }

        private void OnOpen(string args) {
            _active = true;
        }

        private void RefreshData() {
            if (_cachedSetActiveAchievementData != null) {
                var overlay = ClientContext.WebOverlayRenderer;
                overlay.Call("setActiveAchievementData", _cachedSetActiveAchievementData);
            }
        }

        public void Hide() {
            if (!_open) return;
            _open = false;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("closeActiveAchievement");
        }

        public void Show() {
            if (_open) return;
            _open = true;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("openActiveAchievement");
        }

        public bool IsOpen() {
            return _open;
        }

        public void Refresh() {
            var wasOpen = _open;
            Reset();

            RefreshData();
            
            if (wasOpen && !AllUnlocked())
                Show();
        }

        public void Reset() {
            _open = false;
            _active = false;
        }

        /// <summary>
        /// Expects JSON such as {"slot": 2}, and passes whatever configuration the database returns
        /// for that slot.
        /// </summary>
        public void OnSetActiveAchievement(string args) {
            var message = BlobAllocator.Blob(true);
            message.ReadJson(args);
            var slot = (int) message.GetLong("slot");
            SetActiveAchievement(GameContext.AchievementDatabase.GetAchievementConfigurationBySlot(slot));
            Blob.Deallocate(ref message);
        }

        /// <summary>
        /// Clears both the current and previous achievement and raises the changed flag, so the
        /// display is rebuilt.
        /// </summary>
        public void ResetToInitial() {
            _prevAchievement = null;
            _activeAchievement = null;
            _activeAchievementChanged = true;
            InitialResetRequested = true;
        }
        
        public void EndInitialReset() {
            InitialResetRequested = false;
            _allUnlocked = false;
        }

        public void SetActiveAchievement(AchievementConfiguration achieve) {
            // The panel opens automatically only if the player facade allows it and the loading
            // screen is closed. The new achievement is recorded either way.
            if (ClientContext.PlayerFacade.DisplayActiveAchievement() && !_open && !ClientContext.OverlayController.LoadingScreen.IsOpen()) {
                Show();
            }

            // Keeps one level of history for RevertToPrevious. Setting the same achievement twice
            // makes the previous one equal the current one.
            _prevAchievement = _activeAchievement;
            _activeAchievement = achieve;
            _activeAchievementChanged = true;
        }

        public bool ActiveAchievementChanged() {
            return _activeAchievementChanged;
        }

        public void UpdateDisplay(Blob data) {
            // Clears the changed flag first. In the blob, "name" starts as a code and becomes the
            // "<code>.name" translation. "components" maps each component kind to its entries, and
            // each entry gets a translated "name".
            _activeAchievementChanged = false;
            data.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(data.GetString("name") + ".name"));

            var completionData = data.GetBlob("components");
            foreach (var kvp in completionData.KeyValueIteratable) {
                var subData = completionData.GetBlob(kvp.Key);


                foreach (var kvp2 in subData.KeyValueIteratable) {
                    // Item entries are named from their item code plus ".name". Other entries are
                    // named according to the component kind (kvp.Key).
                    if (subData.GetBlob(kvp2.Key).Contains("item")) {
                        var itemBlob = subData.GetBlob(kvp2.Key).GetBlob("item");
                        itemBlob.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(itemBlob.GetString("code") + ".name"));

                    } else {
                        var componentData = subData.GetBlob(kvp2.Key);
                        if (kvp.Key.Equals("waterCrop")) {
                            componentData.SetString("name", ClientContext.LanguageDatabase.GetTranslationString("dornenor.achievements.WaterCrop.text"));

                        } else if (kvp.Key.Equals("anyOfCategory")) {
                            // Joins the translated categories of entries "0" to "categoryCount-1"
                            // with "/", for example "A/B" for two categories. The joined text
                            // fills {0} of a format string chosen by type. An unknown type gets
                            // the joined text alone.
                            var builder = new StringBuilder();
                            for (var c = 0; c < componentData.GetLong("categoryCount"); c++) {
                                if (c > 0)
                                    builder.Append("/");
                                builder.Append(ClientContext.LanguageDatabase.GetTranslationString("dornenor.category." + componentData.GetBlob(IntegerStrings.ToString(c)).GetString("category")));
                            }

                            var type = componentData.GetString("type");
                            if (type.Equals("plantItems"))
                                componentData.SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.achievements.descriptions.PlantItem.text"), builder));
                            else if (type.Equals("orderItems"))
                                componentData.SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.achievements.descriptions.OrderItem.text"), builder));
                            else if (type.Equals("sellItems"))
                                componentData.SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.achievements.descriptions.SellItem.text"), builder));
                            else if (type.Equals("placeItems"))
                                componentData.SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.achievements.descriptions.PlaceItem.text"), builder));
                            else
                                componentData.SetString("name", builder.ToString());
                        } else if (kvp.Key.Equals("misc") || kvp.Key.Equals("talkTo")) {
                            // The entry's own translation key is formatted with the input binding
                            // of the logical button named by "<key>.logical". Main is used if that
                            // key is absent or does not parse.
                            var t = componentData.GetString("translationString");
                            var logicalButton = GameLogicalButton.Main;
                            if (ClientContext.LanguageDatabase.ContainsTranslationKey(t + ".logical")) {
                                GameLogicalButton logical;
                                if (Enum.TryParse(ClientContext.LanguageDatabase.GetTranslationString(t + ".logical"), true, out logical))
                                    logicalButton = logical;
                            }
                            var translated = ClientContext.LanguageDatabase.GetTranslationString(t);
                            translated = string.Format(translated, ClientContext.InputSource.Translate(logicalButton));

                            componentData.SetString("name", translated);
                        } else
                            componentData.SetString("name", ClientContext.LanguageDatabase.GetTranslationString("dornenor.category." + componentData.GetString("category")));
                    }
                }
            }

            // The result is cached before sending so that Refresh can send it again later.
            _cachedSetActiveAchievementData = data.ToString();
            RefreshData();
        }

        public void RevertToPrevious() {
            // Clears the changed flag, so no display rebuild is prompted. The previous achievement
            // is kept, so afterwards it equals the active one.
            _activeAchievement = _prevAchievement;
            _activeAchievementChanged = false;
        }

        public AchievementConfiguration GetActiveAchievement() {
            return _activeAchievement;
        }

        public AchievementConfiguration GetPreviousActiveAchievement() {
            return _prevAchievement;
        }
    }
}
