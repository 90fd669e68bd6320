/*
 * Drives the totem requirements panel in the web overlay. It turns requirement data into JSON,
 * opens or refreshes the panel with it, and forwards the panel's toggles to the player facade or
 * the command queue. Two flags track state: _open is set when the client asks the overlay to show
 * the panel, and _active when the overlay reports back through the bound onShowTotemInfo callback.
 * Setup only caches the data for a later Show, while Update also pushes it to the panel. Input
 * capture and pausing hold while either flag is set, but the panel counts as visible only when
 * both are.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Logic;
using Dornenor.Rendering;
using Dornenor.TileStates.Totems;
using Dornenor.Translation;

namespace Dornenor.Client {
    public class TotemRequirementsController {
        private bool _open;
        private bool _active;
        /// <summary>
        /// JSON text from the last Setup or Update; Show sends it, so one of those must run before
        /// opening.
        /// </summary>
        private string _data;
        /// <summary>
        /// Set by ConstructData and handed to the player facade once the overlay confirms the panel
        /// opened.
        /// </summary>
        private EntityId _currentlyViewed;

        public TotemRequirementsController() {
            // Callbacks are bound by name at construction, so the names must match what the
            // overlay script invokes.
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
            var js = ClientContext.WebOverlayRenderer;
            js.Bind("onShowTotemInfo", OnShow);
            js.Bind("onHideTotemInfo", OnHide);
            js.Bind("toggleTotemRegionDisplay", ToggleTotemRegionDisplay);
            js.Bind("toggleTotemBreakable", ToggleTotemBreakable);
        }

        public void ToggleTotemRegionDisplay(string arg) {
            // arg is the totem id as decimal text, and long.Parse throws on anything else. The new
            // toggle state goes back to the overlay as bool.ToString text.
            var toggled = ClientContext.PlayerFacade.ToggleTotemRegion((EntityId)long.Parse(arg));
            ClientContext.WebOverlayRenderer.Call("setTotemRegionDisplayed", toggled.ToString());
        }

        public void ToggleTotemBreakable(string arg) {
            // The change is queued as a command carrying the totem id rather than applied locally.
            // The overlay is told to flip its toggle immediately, without waiting for a result.
            var command = BlobAllocator.Blob(true);
            command.SetString("action", "totemBreakable");
            command.SetLong("totemId", long.Parse(arg));
            ClientContext.OverlayController.AddCommand(command);
            ClientContext.WebOverlayRenderer.Call("toggleTotemBreakable");
        }

        public void Setup(string totemType, EntityId totemId, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> catReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> tileReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> buildingReqs, bool? roof, bool pending, bool? noOverlap, bool? awayFromTown, bool breakable) {
            var blob = BlobAllocator.Blob(true);
            ConstructData(blob, totemType, totemId, catReqs, tileReqs, buildingReqs, roof, pending, noOverlap, awayFromTown, breakable);
            _data = blob.ToString();
            Blob.Deallocate(ref blob);
        }

        public void Update(string totemType, EntityId totemId, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> catReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> tileReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> buildingReqs, bool? roof, bool pending, bool? noOverlap, bool? awayFromTown, bool breakable) {
            var blob = BlobAllocator.Blob(true);
            ConstructData(blob, totemType, totemId, catReqs, tileReqs, buildingReqs, roof, pending, noOverlap, awayFromTown, breakable);
            _data = blob.ToString();
            var rend = ClientContext.WebOverlayRenderer;
            rend.Call("updateTotemInfo", _data);
            Blob.Deallocate(ref blob);
        }


        /// <summary>
        /// Output layout: "overlap", "awayFromTown" and "roof" nodes appear only for non-null
        /// flags. Each tier i gets node "i" holding category entries followed by tile entries plus
        /// a "count", building entries go under "buildingReqs"/"i", and "tiers" holds
        /// catReqs.Count. In each Pair, A is measured against B.Count. The three lists are indexed
        /// by the same tier, so tileReqs and buildingReqs need at least catReqs.Count entries.
        /// </summary>
        public void ConstructData(Blob blob, string totemType, EntityId totemId, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> catReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> tileReqs, List<Dictionary<string, Pair<int, TotemConfiguration.Requirement>>> buildingReqs, bool? roof, bool pending, bool? noOverlap, bool? awayFromTown, bool breakable) {
            var lang = ClientContext.LanguageDatabase;
            blob.SetLong("id", totemId.Id);
            _currentlyViewed = totemId;
            blob.SetBool("pending", pending);
            blob.SetString("pendingString", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.pendingUpdate"));
            blob.SetString("type", ClientContext.LanguageDatabase.GetTranslationString(totemType));
            blob.SetBool("boundaryOn", ClientContext.PlayerFacade.IsShowingTotemRegionFor(totemId));
            blob.SetBool("breakableOn", breakable);

            if (noOverlap != null) {
                var overlap = blob.FetchBlob("overlap");
                overlap.SetString("name", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.noOverlap"));

                if (!(bool)noOverlap) {
                    overlap.SetBool("done", true);
                } else {
                    overlap.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.isOverlapping"));
                }
            }

            if (awayFromTown != null) {
                var awayFromTownNode = blob.FetchBlob("awayFromTown");
                awayFromTownNode.SetString("name", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.awayFromTown"));

                if ((bool)awayFromTown) {
                    awayFromTownNode.SetBool("done", true);
                } else {
                    awayFromTownNode.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.isNotAwayFromTown"));
                }
            }

            if (roof != null) {
                var roofNode = blob.FetchBlob("roof");
                roofNode.SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.anyBlock"), ClientContext.LanguageDatabase.GetTranslationString("dornenor.category.roof")));

                // Unlike the other flags, the roof node always gets a "missing" string, using the
                // done text when the requirement is met.
                if (!(bool)roof) {
                    roofNode.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.roofMissing"));
                } else {
                    roofNode.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.RequirementDone"));
                    roofNode.SetBool("done", true);
                }
            }

            for (var i = 0; i < catReqs.Count; i++) {
                // Tier 0 is labelled as the base requirements, and later tiers pass i + 1 to the
                // format, so index 1 shows as tier 2.
                if (i == 0) {
                    blob.FetchBlob($"{i}").SetString("name", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totemInfo.baseRequirements"));
                } else {
                    blob.FetchBlob($"{i}").SetString("name", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.totemInfo.tierRequirements"), i + 1));
                }

                var j = 0;
                var buildings = blob.FetchBlob("buildingReqs").FetchBlob($"{i}");
                foreach (var kvp in buildingReqs[i]) {
                    var block = buildings.FetchBlob($"{j++}");
                    block.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(kvp.Value.B.HideName ? "dornenor.collections.unknown" : kvp.Key));
                    // The tier label appears only for a positive Count and shows Count + 1; for
                    // example, Count 2 shows tier 3.
                    if (kvp.Value.B.Count > 0) {
                        block.SetString("tier", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.totemInfo.tier"), kvp.Value.B.Count + 1));
                    }

                    // A building counts as done once A reaches B.Count, so a Count of 0 is always
                    // done.
                    if (kvp.Value.A >= kvp.Value.B.Count) {
                        block.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.RequirementDone"));
                        block.SetBool("done", kvp.Value.A >= kvp.Value.B.Count);
                    } else {
                        block.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.roofMissing"));
                    }
                }

                buildings.SetLong("count", buildingReqs[i].Count);
                // Restarting j makes category entries start at key 0 and tile entries continue
                // after them. For example, 2 categories and 3 tiles give keys 0 to 4 and a count
                // of 5.
                j = 0;

                foreach (var kvp in catReqs[i]) {
                    var count = blob.FetchBlob($"{i}").FetchBlob($"{j++}");
                    count.SetString("name", ClientContext.LanguageDatabase.GetTranslationString(kvp.Value.B.HideName ? "dornenor.collections.unknown" : "dornenor.category." + kvp.Key));
                    // The missing text shows the shortfall; for example, 5 required with 3 present
                    // shows 2.
                    if (kvp.Value.A < kvp.Value.B.Count)
                        count.SetString("missing", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.missingItem"), kvp.Value.B.Count - kvp.Value.A));
                    else {
                        count.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.RequirementDone"));
                        count.SetBool("done", true);
                    }

                    count.SetLong("required", kvp.Value.B.Count);
                }

                foreach (var kvp in tileReqs[i]) {
                    var tile = blob.FetchBlob($"{i}").FetchBlob($"{j++}");
                    // A temporary placer item blob is built so the item database can spawn an item
                    // and supply the tile's translated name; the blob is released right after.
                    var placer = BlobAllocator.Blob(true);
                    placer.SetString("kind", "dornenor.item.Placer");
                    placer.SetString("tile", kvp.Key);
                    tile.SetString("name", kvp.Value.B.HideName ? ClientContext.LanguageDatabase.GetTranslationString("dornenor.collections.unknown") : GameContext.ItemDatabase.SpawnItem(placer, null).GetItemTranslation(lang));
                    Blob.Deallocate(ref placer);
                    
                    if (kvp.Value.A < kvp.Value.B.Count)
                        tile.SetString("missing", string.Format(ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.missingItem"), kvp.Value.B.Count - kvp.Value.A));
                    else {
                        tile.SetString("missing", ClientContext.LanguageDatabase.GetTranslationString("dornenor.totem.RequirementDone"));
                        tile.SetBool("done", true);
                    }

                    tile.SetLong("required", kvp.Value.B.Count);
                }

                blob.FetchBlob($"{i}").SetLong("count", catReqs[i].Count + tileReqs[i].Count);
            }

            blob.SetLong("tiers", catReqs.Count);
        }

        /// <summary>
        /// Only sends the open request; _active waits for the overlay's onShowTotemInfo callback.
        /// </summary>
        public void Show() {
            if (_open) {
                return;
            }
            _open = true;
            var js = ClientContext.WebOverlayRenderer;
            js.Call("openTotemInfo", _data);
        }

        private void OnShow(string arg) {
            // Runs when the overlay reports the panel shown, and tells the player facade which
            // totem is being viewed.
            _active = true;
            ClientContext.PlayerFacade.SetCurrentlyViewedTotem(_currentlyViewed);
        }

        public void Hide() {
            if (!_open) {
                return;
            }
            _open = false;
            var js = ClientContext.WebOverlayRenderer;
            js.Call("closeTotemInfo");
        }

        private void OnHide(string arg) {
            // Hide notifications that arrive while inactive are ignored, so CloseTotemRequirements
            // is not called twice.
            if (!_active) {
                return;
            }
            _open = false;
            _active = false;
            ClientContext.PlayerFacade.CloseTotemRequirements();
        }

        public void Refresh() {
            // Reset clears both flags, which lets Show's guard pass again and resend openTotemInfo
            // with the current data.
            var wasOpen = _open;
            Reset();
            if (wasOpen) Show();
        }

        public void Reset() {
            // Clears the flags without sending closeTotemInfo to the overlay; the player facade is
            // notified only when the panel had become active.
            if (_active) ClientContext.PlayerFacade.CloseTotemRequirements();
            _open = false;
            _active = false;
        }
    }
}
