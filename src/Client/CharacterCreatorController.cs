/*
 * Runs a character creator that lives in a web overlay and applies every edit straight to the
 * player, keeping backups so the edits can be undone. Overlay events are bound in the constructor;
 * the game calls Show, Hide, Update and the Apply methods. Overlay change JSON goes through
 * ProcessChanges, which wraps each index into range and builds a new design and, when it can, a
 * starter outfit. SetValuesFromPlayer maps a design and outfit back to indices. PrepareDataBlob
 * and SendData then push them to the overlay. Update captures the cancel backup once the player's
 * design is initialized, collects icon futures, and turns scroll-wheel movement into page steps.
 * Hair and eye pages hold 20 items and clothing pages hold 4. Each selection change resends the
 * page offsets to the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Xna.Framework.Input;
using Plukit.Base;
using Dornenor.Characters;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Items;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Rendering.Palettes;

namespace Dornenor.Client {
    /// <summary>
    /// Has two kinds of state. The visibility flags are changed separately by game calls and by
    /// overlay callbacks. The selection is held twice: as an index into each database list, and as
    /// the resolved entry or palette string. Design and outfit copies are kept for the working
    /// state, for cancel and for preview.
    /// </summary>
    public class CharacterCreatorController {
        /// <summary>
        /// _open is set by Show and cleared by Hide. _active is set only by the overlay's
        /// onShowCharacterCreator callback. IsVisible and Update need both flags. CaptureInput and
        /// PauseGame need only one, so input stays captured while the overlay is still closing.
        /// </summary>
        private bool _open, _active;
        /// <summary>
        /// Set in overlay units from updateCharacterCreatorPosition. GetCharacterPosition scales it
        /// by the UI zoom factor.
        /// </summary>
        private Vector2F _characterPosition;

        /// <summary>
        /// The species index points into PlayableSpecies. The gender index is 0 for the male body
        /// and 1 for the female body. The skin index points into the chosen body's palette list.
        /// </summary>
        private int _speciesIdx, _genderIdx, _skinColorIdx;
        /// <summary>
        /// PrepareDataBlob falls back to the first playable species' male body when this is null.
        /// ProcessChanges assigns it only after it has read every value.
        /// </summary>
        private CharacterSpeciesBody _body;
        /// <summary>
        /// A palette code from the chosen body, or null when that body has no palettes. Each colour
        /// string below follows the same rule for its own slot.
        /// </summary>
        private string _skinColor;
        private int _hairIdx, _hairColorIdx;
        private string _hairColor;
        private int _eyesIdx, _eyeColourIdx;
        private string _eyeColour;
        private int _shirtIdx, _shirtColourIdx;
        private string _shirtColour;
        private int _trousersIdx, _trousersColourIdx;
        private string _trousersColour;
        private int _shoesIdx, _shoesColourIdx;
        private string _shoesColour;
        /// <summary>
        /// An index into AvatarCompatiblePersonalities, wrapped into range whenever it is read.
        /// </summary>
        private int _personalityIdx;
        /// <summary>
        /// The database entries resolved from the indices above. For the three clothing slots, null
        /// also means the current outfit has no matching starter item, and ProcessChanges then
        /// leaves that slot alone.
        /// </summary>
        private CharacterAccessory _hair;
        private CharacterAccessory _eyes;
        private CharacterAccessory _shirt;
        private CharacterAccessory _trouser;
        private CharacterAccessory _shoes;
        private CharacterPersonality _personality;
        private CharacterSpecies _speciesEntry;
        /// <summary>
        /// The drag and button handlers add to this, and GetRotation reads it. Neither Reset nor
        /// OnHide clears it, so the angle carries over between openings.
        /// </summary>
        private double _rotation;
        /// <summary>
        /// _backup holds the design captured by Update when the creator opens, and
        /// CancelCharacterCreator restores it. _previewBackup is a snapshot taken on startPreview
        /// and restored on cancelPreview. _current is the working design.
        /// </summary>
        private CharacterDesign _backup, _previewBackup, _current;
        /// <summary>
        /// These are the outfit counterparts of the three design copies above. They follow the same
        /// capture and restore rules.
        /// </summary>
        private CharacterOutfit _outfitBackup, _outfitPreviewBackup, _outfitCurrent;
        /// <summary>
        /// -1 means no drag is in progress. The first drag event then seeds this value, so that
        /// event adds no rotation.
        /// </summary>
        private int _lastX = -1;
        /// <summary>
        /// The last scroll-wheel value that Update has consumed. Show seeds it, so scrolling done
        /// before opening does not turn pages.
        /// </summary>
        private int _prevScrollValue;
        /// <summary>
        /// When false, the next PrepareDataBlob rebuilds the palette icon data under Setup_Data.
        /// Randomising, a language switch, or a change of species or gender clears it.
        /// </summary>
        private bool _setup;

        /// <summary>
        /// LoadIcons sizes each icon array to its database list. Each entry stays null until Update
        /// sees that slot's future complete. OnHide nulls the entries again.
        /// </summary>
        public Drawable[] HairIcons;
        public Drawable[] EyeIcons;
        public Drawable[] ShirtIcons;
        public Drawable[] TrouserIcons;
        public Drawable[] ShoeIcons;

        /// <summary>
        /// One icon request per database entry, indexed like the matching icon array.
        /// </summary>
        private Future<KeyValuePair<Drawable, Shape>>[] _hairFutures;
        private Future<KeyValuePair<Drawable, Shape>>[] _eyeFutures;
        private Future<KeyValuePair<Drawable, Shape>>[] _shirtFutures;
        private Future<KeyValuePair<Drawable, Shape>>[] _trouserFutures;
        private Future<KeyValuePair<Drawable, Shape>>[] _shoeFutures;
        /// <summary>
        /// Slots whose futures Update has not yet seen complete. Update removes a slot once it
        /// copies the finished icon into its array.
        /// </summary>
        private readonly List<Int32> _activeHairFutureIndices = new List<Int32>();
        private readonly List<Int32> _activeEyeFutureIndicies = new List<Int32>();
        private readonly List<Int32> _activeShirtFutureIndices = new List<Int32>();
        private readonly List<Int32> _activeTrouserFutureIndices = new List<Int32>();
        private readonly List<Int32> _activeShoeFutureIndices = new List<Int32>();

        /// <summary>
        /// The names must match the strings the overlay sends to SwitchTab. The numbers carry no
        /// meaning in the code shown.
        /// </summary>
        public enum CharCreatorTab {
            Char = 0,
            Hair = 1,
            Eyes = 2,
            Clothing = 3
        }

        /// <summary>
        /// Decides which page offsets ResetItemOffset, UpdateItemOffset, CancelPreview and the
        /// scroll handling work on. Refresh sets it back to Char.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public CharCreatorTab CurrentTab { get; private set; }

        /// <summary>
        /// True while Show queues icon loads. Update also sets it when the player's design or
        /// outfit differs from the working copy, or when the character model is dirty.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public bool LoadingDesign { get; private set; }

        /// <summary>
        /// The index of the first item on the visible clothing page, always a multiple of
        /// ItemsPerClothingPage. For example, shirt index 6 gives offset 4.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public Int32 ShirtPageOffset { get; private set; }
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public Int32 TrousersPageOffset { get; private set; }
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public Int32 ShoesPageOffset { get; private set; }
        /// <summary>
        /// Mirrors the hair or eye page offset for the current tab. The clothing handlers never set
        /// it, so on the Clothing tab it keeps its last hair or eye value.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public Int32 CurrentPageOffset { get; private set; }

        /// <summary>
        /// DataBlob is allocated once and reused by every SendData. Bind runs here, so
        /// ClientContext.WebOverlayRenderer must already exist when the controller is built.
        /// </summary>
        public CharacterCreatorController() {
            DataBlob = BlobAllocator.Blob(true);
            CurrentTab = CharCreatorTab.Char;
            LoadingDesign = false;
            ShirtPageOffset = 0;
            TrousersPageOffset = 0;
            ShoesPageOffset = 0;
            Bind();
        }

        public bool IsOpen() {
            return _open;
        }

        /// <summary>
        /// Visible means the game opened the creator and the overlay confirmed it. Either flag
        /// alone is enough for CaptureInput and PauseGame.
        /// </summary>
        public bool IsVisible() {
            return _open && _active;
        }

        public Boolean CaptureInput() {
            return _open || _active;
        }

        public Boolean PauseGame() {
            return _open || _active;
        }

        /// <summary>
        /// Only marks the palette setup data stale. The rebuilt data reaches the overlay on the
        /// next SendData, not here.
        /// </summary>
        public void InitiateLanguageSwitch() {
            _setup = false;
        }

        /// <summary>
        /// The argument is a pixel x coordinate as text, parsed with invariant culture; a
        /// non-integer string throws. Rotation grows by the x change divided by the sensitivity
        /// constant. For example, x values of 100 then 130 add 30 divided by that constant.
        /// </summary>
        public void OnMouseDrag(string xPos) {
            var xPosInt = Int32.Parse(xPos, CultureInfo.InvariantCulture);
            if (_lastX == -1) _lastX = xPosInt;
            _rotation += (xPosInt - _lastX) / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
            _lastX = xPosInt;
        }

        public double GetRotation() {
            return _rotation;
        }

        /// <summary>
        /// Ends the drag, so the next drag starts from its own first position and does not jump.
        /// </summary>
        public void OnMouseup(string arg) {
            _lastX = -1;
        }

        /// <summary>
        /// Each name is an event the overlay can raise. onHideCharacterCreator and
        /// hideAll_CharacterCreator both go to OnHide. The overlay sends a JSON string or a plain
        /// string to each handler, depending on the event.
        /// </summary>
        private void Bind() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Bind("onShowCharacterCreator", OnShow);
            overlay.Bind("onHideCharacterCreator", OnHide);
            overlay.Bind("OnMouseDragCharacterCreator", OnMouseDrag);
            overlay.Bind("OnMouseUpCharacterCreator", OnMouseup);
            overlay.Bind("hideAll_CharacterCreator", OnHide);
            overlay.Bind("updateCharacterCreatorPosition", OnUpdateCharacterCreatorPosition);
            overlay.Bind("onCharacterCreatorChange", OnChange);
            overlay.Bind("onCharacterCreatorNameChange", OnNameChange);
            overlay.Bind("onAcceptCharacterCreator", OnAccept);
            overlay.Bind("onCancelCharacterCreator", OnCancel);
            overlay.Bind("randomiseCharacter", RandomiseCharacter);
            overlay.Bind("rotateButtonClick", RotateButtonClick);
            overlay.Bind("startPreview", CreatePreviewBackup);
            overlay.Bind("cancelPreview", CancelPreview);
            overlay.Bind("switchCharacterCreatorTab", SwitchTab);
            overlay.Bind("bindCharDesignerSlots", BindSlots);
            overlay.Bind("updateCharDesignerItemOffset", UpdateItemOffset);
            overlay.Bind("resetCharDesignerItemOffset", ResetItemOffset);
            overlay.Bind("setNameTextInputSelected", SetTextInputSelected);
        }

        /// <summary>
        /// Moves the page to the one holding the selected item, and sends it with preview false.
        /// For example, hair index 45 gives offset 20*(45/20)=40, page 40/20+1=3, and with 50 icons
        /// max=(50+19)/20=3. Calling this on the Char tab throws.
        /// </summary>
        private void ResetItemOffset(string args) {
            switch (CurrentTab) {
            case CharCreatorTab.Hair:
                this._hairPageOffset = ItemsPerPage * (this._hairIdx / ItemsPerPage);
                CurrentPageOffset = this._hairPageOffset;
                var blob = BlobAllocator.Blob(true);
                blob.SetLong("offset", this._hairPageOffset);
                blob.SetBool("preview", false);
                blob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
                // Integer ceiling division: the number of pages needed for all icons, which is 0
                // when the list is empty.
                blob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateHairOffset", blob.ToString());
                Blob.Deallocate(ref blob);
                break;
            case CharCreatorTab.Eyes:
                this._eyesPageOffset = ItemsPerPage * (this._eyesIdx / ItemsPerPage);
                CurrentPageOffset = this._eyesPageOffset;
                var eyesBlob = BlobAllocator.Blob(true);
                eyesBlob.SetLong("offset", this._eyesPageOffset);
                eyesBlob.SetBool("preview", false);
                eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
                eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
                Blob.Deallocate(ref eyesBlob);
                break;
            case CharCreatorTab.Clothing:
                // Clothing pages hold 4 items, so shirt index 6 gives offset 4 and shirtNumber 2.
                // All three slots are snapped together.
                this.ShirtPageOffset = ItemsPerClothingPage * (this._shirtIdx / ItemsPerClothingPage);
                this.TrousersPageOffset = ItemsPerClothingPage * (this._trousersIdx / ItemsPerClothingPage);
                this.ShoesPageOffset = ItemsPerClothingPage * (this._shoesIdx / ItemsPerClothingPage);
                var clothingBlob = BlobAllocator.Blob(true);
                clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
                clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
                clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
                clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetBool("preview", false);
                ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
                Blob.Deallocate(ref clothingBlob);
                break;
            default:
                throw new Exception("Can't change item offset from pages without items!");
            }
        }

        /// <summary>
        /// Steps one page and sends the result with preview true. The text "next" moves forward and
        /// any other text moves back. On the Clothing tab the argument is JSON with "direction" and
        /// "item" instead. Calling this on the Char tab throws.
        /// </summary>
        private void UpdateItemOffset(string direction) {
            var db = GameContext.CharacterDesignDatabase;
            switch (CurrentTab) {
            case CharCreatorTab.Hair:
                if (direction.Equals("next")) {
                    this._hairPageOffset += ItemsPerPage;
                } else {
                    this._hairPageOffset -= ItemsPerPage;
                }
                while (this._hairPageOffset >= db.Hairs.Count) this._hairPageOffset -= ItemsPerPage;
                if (this._hairPageOffset < 0) this._hairPageOffset = 0;
                CurrentPageOffset = this._hairPageOffset;
                var blob = BlobAllocator.Blob(true);
                blob.SetLong("offset", this._hairPageOffset);
                blob.SetBool("preview", true);
                blob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
                blob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateHairOffset", blob.ToString());
                Blob.Deallocate(ref blob);
                break;
            case CharCreatorTab.Eyes:
                if (direction.Equals("next")) {
                    this._eyesPageOffset += ItemsPerPage;
                } else {
                    this._eyesPageOffset -= ItemsPerPage;
                }
                while (this._eyesPageOffset >= db.Eyes.Count) this._eyesPageOffset -= ItemsPerPage;
                if (this._eyesPageOffset < 0) this._eyesPageOffset = 0;
                CurrentPageOffset = this._eyesPageOffset;
                var eyesBlob = BlobAllocator.Blob(true);
                eyesBlob.SetLong("offset", this._eyesPageOffset);
                eyesBlob.SetBool("preview", true);
                eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
                eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
                Blob.Deallocate(ref eyesBlob);
                break;
            case CharCreatorTab.Clothing:
                var dataBlob = BlobAllocator.Blob(true);
                dataBlob.ReadJson(direction);
                var dir = dataBlob.GetString("direction");
                var slot = dataBlob.GetString("item");
                // Only the named slot moves, but the blob below always carries all three clothing
                // offsets, so the overlay redraws every row.
                switch (slot) {
                case "Shirt":
                    if (dir.Equals("next")) {
                        ShirtPageOffset += ItemsPerClothingPage;
                    } else {
                        ShirtPageOffset -= ItemsPerClothingPage;
                    }
                    while (ShirtPageOffset >= db.StarterShirts.Count) ShirtPageOffset -= ItemsPerClothingPage;
                    if (ShirtPageOffset < 0) ShirtPageOffset = 0;
                    break;
                case "Trousers":
                    if (dir.Equals("next")) {
                        TrousersPageOffset += ItemsPerClothingPage;
                    } else {
                        TrousersPageOffset -= ItemsPerClothingPage;
                    }
                    while (TrousersPageOffset >= db.StarterTrousers.Count) TrousersPageOffset -= ItemsPerClothingPage;
                    if (TrousersPageOffset < 0) TrousersPageOffset = 0;
                    break;
                case "Shoes":
                    if (dir.Equals("next")) {
                        ShoesPageOffset += ItemsPerClothingPage;
                    } else {
                        ShoesPageOffset -= ItemsPerClothingPage;
                    }
                    while (ShoesPageOffset >= db.StarterShoes.Count) ShoesPageOffset -= ItemsPerClothingPage;
                    if (ShoesPageOffset < 0) ShoesPageOffset = 0;
                    break;
                default:
                    throw new Exception("Unknown item " + slot);
                }
                var clothingBlob = BlobAllocator.Blob(true);
                clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
                clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
                clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
                clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetBool("preview", true);
                ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
                Blob.Deallocate(ref clothingBlob);
                break;
            default:
                throw new Exception("Can't change item offset from pages without items!");
            }
        }

        /// <summary>
        /// Sets the tab and resends the stored offsets for it with preview false. The offsets are
        /// not recomputed from the selection here, so a page the user browsed to stays in place.
        /// Char sends nothing, and an unknown name throws.
        /// </summary>
        private void SwitchTab(string args) {
            switch (args) {
            case "Char":
                this.CurrentTab = CharCreatorTab.Char;
                break;
            case "Hair":
                this.CurrentTab = CharCreatorTab.Hair;
                CurrentPageOffset = this._hairPageOffset;
                var blob = BlobAllocator.Blob(true);
                blob.SetLong("offset", this._hairPageOffset);
                blob.SetBool("preview", false);
                blob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
                blob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateHairOffset", blob.ToString());
                Blob.Deallocate(ref blob);
                break;
            case "Eyes":
                this.CurrentTab = CharCreatorTab.Eyes;
                CurrentPageOffset = this._eyesPageOffset;
                var eyesBlob = BlobAllocator.Blob(true);
                eyesBlob.SetLong("offset", this._eyesPageOffset);
                eyesBlob.SetBool("preview", false);
                eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
                eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
                Blob.Deallocate(ref eyesBlob);
                break;
            case "Clothing":
                this.CurrentTab = CharCreatorTab.Clothing;
                var clothingBlob = BlobAllocator.Blob(true);
                clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
                clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
                clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
                clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetBool("preview", false);
                ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
                Blob.Deallocate(ref clothingBlob);
                break;
            default:
                throw new Exception("Unknown tab " + args);
            }
        }

        /// <summary>
        /// Snapshots the working design and outfit so that cancelPreview can undo temporary changes
        /// made while previewing.
        /// </summary>
        private void CreatePreviewBackup(string args) {
            if (_current != null) _previewBackup = _current.Clone();
            if (_outfitCurrent != null) _outfitPreviewBackup = _outfitCurrent.Clone();
        }

        /// <summary>
        /// Restores the snapshots and reapplies them to the player. The outfit is reapplied only
        /// when the database accepts it as a starter outfit. SetValuesFromPlayer then rebuilds
        /// every index and page offset, and SendData resends them. The stored name is restored, and
        /// the current tab's offsets are resent with preview false.
        /// </summary>
        private void CancelPreview(string args) {
            if (_previewBackup != null) _current = _previewBackup.Clone();
            if (_outfitPreviewBackup != null) _outfitCurrent = _outfitPreviewBackup.Clone();

            // An uninitialized design is not pushed to the player. SendData below still runs with
            // the old indices.
            if (_current != null && !_current.IsUninitialized()) {
                ClientContext.PlayerFacade.SetCharacterDesign(_current);
                if (GameContext.CharacterDesignDatabase.IsStarterOutfit(_outfitCurrent)) {
                    ClientContext.PlayerFacade.SwapCharacterStarterOutfit(_outfitCurrent);
                }
                SetValuesFromPlayer(_current, _outfitCurrent);
            }

            SendData();

            // Editing the name may have changed the nickname live, so the name given by
            // SetCharacterDisplayName is put back.
            if (_nameBackup != null) ClientContext.PlayerFacade.ChangePlayerNickname(_nameBackup);

            if (this.CurrentTab == CharCreatorTab.Hair) {
                var blob = BlobAllocator.Blob(true);
                blob.SetLong("offset", this._hairPageOffset);
                blob.SetBool("preview", false);
                blob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
                blob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateHairOffset", blob.ToString());
                Blob.Deallocate(ref blob);
                CurrentPageOffset = this._hairPageOffset;
            } else if (this.CurrentTab == CharCreatorTab.Eyes) {
                var eyesBlob = BlobAllocator.Blob(true);
                eyesBlob.SetLong("offset", this._eyesPageOffset);
                eyesBlob.SetBool("preview", false);
                eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
                eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
                ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
                Blob.Deallocate(ref eyesBlob);
                CurrentPageOffset = this._eyesPageOffset;
            } else if (this.CurrentTab == CharCreatorTab.Clothing) {
                var clothingBlob = BlobAllocator.Blob(true);
                clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
                clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
                clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
                clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
                clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
                clothingBlob.SetBool("preview", false);
                ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
                Blob.Deallocate(ref clothingBlob);
            }
        }

        /// <summary>
        /// Leaves all the resetting to the overlay and sends an empty argument. No controller state
        /// changes here.
        /// </summary>
        public void SetToDefault() {
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("resetToDefault", "");
        }

        /// <summary>
        /// Remembers the flag Show was given. Refresh reopens with it, and AcceptCharacterCreator
        /// applies the typed name only when it is set.
        /// </summary>
        private bool _firstShow;

        /// <summary>
        /// Does nothing if already open. Clears the backups and name so that Update captures fresh
        /// ones. A null working design or outfit is taken from the player and flagged so that
        /// Update takes its backup from the player's live copy. Working copies set earlier, such as
        /// by ApplyLastPlayedCharacterDesign, are kept and become the backup source instead.
        /// </summary>
        public void Show(bool isFirstTime) {
            if (_open) {
                return;
            }
            _firstShow = isFirstTime;
            _setup = false;
            _open = true;
            _backup = null;
            _nameBackup = null;
            _name = null;
            _previewBackup = null;
            _outfitBackup = null;
            _outfitPreviewBackup = null;
            if (_current == null) {
                _current = ClientContext.PlayerFacade.GetCharacterDesign().Clone();
                _delayLoadDesign = true;
            } else {
                _delayLoadDesign = false;
            }
            if (_outfitCurrent == null) {
                _outfitCurrent = ClientContext.PlayerFacade.GetCharacterOutfit().Clone();
                _delayLoadOutfit = true;
            } else {
                _delayLoadOutfit = false;
            }

            // Sent on every opening, not only the first.
            ClientContext.PlayerFacade.SendHasBeenInCharGen();

            var overlay = ClientContext.WebOverlayRenderer;
            // isFirstTime is sent as the text "True" or "False".
            overlay.Call("openCharacterCreator", isFirstTime.ToString());
            // LoadIcons only queues the icon futures, so this flag is true just while the requests
            // are created, not until they finish.
            LoadingDesign = true;
            LoadIcons();
            LoadingDesign = false;

            if (ClientContext.InputSource.IsGamePadActive()) ClientContext.InputSource.MoveCursorAside();
            // Without this baseline, scroll movement made while the creator was closed would be
            // replayed as page steps on the first Update.
            _prevScrollValue = ClientContext.InputSource.ScrollWheelValue();
        }

        /// <summary>
        /// Index of the first hair or eye item on the visible page, always a multiple of
        /// ItemsPerPage.
        /// </summary>
        private Int32 _hairPageOffset = 0;
        private Int32 _eyesPageOffset = 0;

        /// <summary>
        /// Runs only while the creator is both open and active. It throws a NullReferenceException
        /// naming whichever of the facade, design or outfit is missing. It also does the
        /// once-per-opening backup capture, the LoadingDesign check, icon collection, scroll paging
        /// and hover detection.
        /// </summary>
        [SuppressMessage("ReSharper", "ExpressionIsAlwaysNull")]
        public void Update() {
            if (!(_open && _active)) return;
            if (ClientContext.PlayerFacade == null) throw new NullReferenceException("ClientContext.PlayerFacade");
            var design = ClientContext.PlayerFacade.GetCharacterDesign();
            var outfit = ClientContext.PlayerFacade.GetCharacterOutfit();
            if (design == null) throw new NullReferenceException("design");
            if (outfit == null) throw new NullReferenceException("outfit");
            if (!design.IsUninitialized()) {
                // _backup is null after Show, OnHide and Reset, so the capture, resync and
                // SendData happen once per opening. They wait until the player's design stops
                // reporting uninitialized.
                if (_backup == null || _backup.IsUninitialized()) {
                    if (_delayLoadDesign) {
                        _backup = design.Clone();
                    } else {
                        if (_current == null) throw new NullReferenceException("_current");
                        _backup = _current.Clone();
                    }
                    if (_delayLoadOutfit) {
                        _outfitBackup = outfit.Clone();
                    } else {
                        if (_outfitCurrent == null) throw new NullReferenceException("_outfitCurrent");
                        _outfitBackup = _outfitCurrent.Clone();
                    }
                    SetValuesFromPlayer(_backup, _outfitBackup);
                    SendData();

                    // The overlay may already be on an item tab, so its page is snapped to the
                    // selection just loaded.
                    if (CurrentTab == CharCreatorTab.Eyes || CurrentTab == CharCreatorTab.Hair || CurrentTab == CharCreatorTab.Clothing) ResetItemOffset("");
                }

                // While the player's design or outfit still differs from the working copy, or the
                // model is dirty, the design is reported as still loading.
                if (design.Equals(_current) && outfit.Same(this._outfitCurrent) && !ClientContext.PlayerFacade.GetCharacterModelDirty()) {
                    LoadingDesign = false;
                } else {
                    LoadingDesign = true;
                }
            }
            // Removing entry i and then decrementing i keeps the loop from skipping the entry that
            // moves into slot i. A pending slot outside the icon array, or with no future, throws.
            for (var i = 0; i < this._activeHairFutureIndices.Count; i++) {
                var slot = this._activeHairFutureIndices[i];
                if (slot < 0 || slot >= this.HairIcons.Length) throw new Exception("HairIcons slot out of bounds:" + slot);
                var hairFuture = _hairFutures[slot];
                if (hairFuture == null) throw new NullReferenceException("_hairFutures[slot]");
                if (hairFuture.IsCompleted) {
                    this.HairIcons[slot] = hairFuture.Result().Key;
                    this._activeHairFutureIndices.RemoveAt(i);
                    i--;
                }
            }
            for (var i = 0; i < this._activeEyeFutureIndicies.Count; i++) {
                var slot = this._activeEyeFutureIndicies[i];
                if (slot < 0 || slot >= this.EyeIcons.Length) throw new Exception("EyeIcons slot out of bounds:" + slot);
                var eyeFuture = _eyeFutures[slot];
                if (eyeFuture == null) throw new NullReferenceException("_eyeFutures[slot]");
                if (eyeFuture.IsCompleted) {
                    this.EyeIcons[slot] = eyeFuture.Result().Key;
                    this._activeEyeFutureIndicies.RemoveAt(i);
                    i--;
                }
            }
            for (var i = 0; i < this._activeShirtFutureIndices.Count; i++) {
                var slot = this._activeShirtFutureIndices[i];
                if (slot < 0 || slot >= this.ShirtIcons.Length) throw new Exception("ShirtIcons slot out of bounds:" + slot);
                var shirtFuture = _shirtFutures[slot];
                if (shirtFuture == null) throw new NullReferenceException("_shirtFutures[slot]");
                if (shirtFuture.IsCompleted) {
                    this.ShirtIcons[slot] = shirtFuture.Result().Key;
                    this._activeShirtFutureIndices.RemoveAt(i);
                    i--;
                }
            }
            for (var i = 0; i < this._activeTrouserFutureIndices.Count; i++) {
                var slot = this._activeTrouserFutureIndices[i];
                if (slot < 0 || slot >= this.TrouserIcons.Length) throw new Exception("TrouserIcons slot out of bounds:" + slot);
                var trouserFuture = _trouserFutures[slot];
                if (trouserFuture == null) throw new NullReferenceException("_trouserFutures[slot]");
                if (trouserFuture.IsCompleted) {
                    this.TrouserIcons[slot] = trouserFuture.Result().Key;
                    this._activeTrouserFutureIndices.RemoveAt(i);
                    i--;
                }
            }
            for (var i = 0; i < this._activeShoeFutureIndices.Count; i++) {
                var slot = this._activeShoeFutureIndices[i];
                if (slot < 0 || slot >= this.ShoeIcons.Length) throw new Exception("ShoeIcons slot out of bounds:" + slot);
                var shoeFuture = _shoeFutures[slot];
                if (shoeFuture == null) throw new NullReferenceException("_shoeFutures[slot]");
                if (shoeFuture.IsCompleted) {
                    this.ShoeIcons[slot] = shoeFuture.Result().Key;
                    this._activeShoeFutureIndices.RemoveAt(i);
                    i--;
                }
            }

            // Each unit of difference between the wheel value and the baseline triggers one page
            // step. A falling value pages forward and a rising value pages back. Paging happens
            // only on the Hair and Eyes tabs, but the baseline is brought level on every tab.
            var scrollWheelValue = ClientContext.InputSource.ScrollWheelValue();
            if (scrollWheelValue != this._prevScrollValue) {
                while (scrollWheelValue < this._prevScrollValue) {
                    if (this.CurrentTab == CharCreatorTab.Eyes || this.CurrentTab == CharCreatorTab.Hair) UpdateItemOffset("next");
                    this._prevScrollValue--;
                }
                while (scrollWheelValue > this._prevScrollValue) {
                    if (this.CurrentTab == CharCreatorTab.Eyes || this.CurrentTab == CharCreatorTab.Hair) UpdateItemOffset("prev");
                    this._prevScrollValue++;
                }
            }

            // Runs every active frame so that IsHovering and HoverSource reflect the current mouse
            // position.
            MouseHoverCheck();
        }

        /// <summary>
        /// Nulls the entries but keeps the arrays, so their lengths still give page counts. The
        /// futures and pending lists are left as they are.
        /// </summary>
        private void ClearIcons() {
            for (var r = 0; r < EyeIcons.Length; r++) EyeIcons[r] = null;
            for (var r = 0; r < HairIcons.Length; r++) HairIcons[r] = null;
            for (var r = 0; r < ShirtIcons.Length; r++) ShirtIcons[r] = null;
            for (var r = 0; r < TrouserIcons.Length; r++) TrouserIcons[r] = null;
            for (var r = 0; r < ShoeIcons.Length; r++) ShoeIcons[r] = null;
        }

        /// <summary>
        /// Replaces every icon and future array with one sized to the current database lists. It
        /// then queues one icon request per entry, and eye requests pass true as the last argument.
        /// Update later copies each finished icon into its slot.
        /// </summary>
        private void LoadIcons() {
            this.HairIcons = new Drawable[GameContext.CharacterDesignDatabase.Hairs.Count];
            this.EyeIcons = new Drawable[GameContext.CharacterDesignDatabase.Eyes.Count];
            this.ShirtIcons = new Drawable[GameContext.CharacterDesignDatabase.StarterShirts.Count];
            this.TrouserIcons = new Drawable[GameContext.CharacterDesignDatabase.StarterTrousers.Count];
            this.ShoeIcons = new Drawable[GameContext.CharacterDesignDatabase.StarterShoes.Count];
            this._hairFutures = new Future<KeyValuePair<Drawable, Shape>>[HairIcons.Length];
            this._eyeFutures = new Future<KeyValuePair<Drawable, Shape>>[EyeIcons.Length];
            this._shirtFutures = new Future<KeyValuePair<Drawable, Shape>>[ShirtIcons.Length];
            this._trouserFutures = new Future<KeyValuePair<Drawable, Shape>>[TrouserIcons.Length];
            this._shoeFutures = new Future<KeyValuePair<Drawable, Shape>>[ShoeIcons.Length];

            // When hair or eye requests are still pending, those two index lists are emptied
            // before new requests are queued. The other clothing lists are left as they are.
            if (this._activeHairFutureIndices.Count > 0 || this._activeEyeFutureIndicies.Count > 0) {
                ClearIcons();
                foreach (var hairTask in this._hairFutures) {
                    if (hairTask != null) hairTask.Dispose();
                }
                foreach (var eyeTask in this._eyeFutures) {
                    if (eyeTask != null) eyeTask.Dispose();
                }
                this._activeEyeFutureIndicies.Clear();
                this._activeHairFutureIndices.Clear();
            }

            var db = GameContext.CharacterDesignDatabase;
            for (var i = 0; i < db.Hairs.Count; i++) {
                var code = db.Hairs[i].Code;
                // An entry with palettes is drawn in its default palette. An entry without
                // palettes passes an empty palette code.
                var palette = db.Hairs[i].Palettes.Count > 0 ? db.Hairs[i].DefaultPalette : "";
                this._hairFutures[i] = GameContext.CharacterDesignDatabase.LoadIndividualIcon(code, palette, false);
                this._activeHairFutureIndices.Add(i);
            }
            for (var i = 0; i < db.Eyes.Count; i++) {
                var code = db.Eyes[i].Code;
                var palette = db.Eyes[i].Palettes.Count > 0 ? db.Eyes[i].DefaultPalette : "";
                this._eyeFutures[i] = GameContext.CharacterDesignDatabase.LoadIndividualIcon(code, palette, true);
                this._activeEyeFutureIndicies.Add(i);
            }
            for (var i = 0; i < db.StarterShirts.Count; i++) {
                var code = db.StarterShirts[i].Code;
                var palette = db.StarterShirts[i].Palettes.Count > 0 ? db.StarterShirts[i].DefaultPalette : "";
                this._shirtFutures[i] = GameContext.CharacterDesignDatabase.LoadIndividualIcon(code, palette, false);
                this._activeShirtFutureIndices.Add(i);
            }
            for (var i = 0; i < db.StarterTrousers.Count; i++) {
                var code = db.StarterTrousers[i].Code;
                var palette = db.StarterTrousers[i].Palettes.Count > 0 ? db.StarterTrousers[i].DefaultPalette : "";
                this._trouserFutures[i] = GameContext.CharacterDesignDatabase.LoadIndividualIcon(code, palette, false);
                this._activeTrouserFutureIndices.Add(i);
            }
            for (var i = 0; i < db.StarterShoes.Count; i++) {
                var code = db.StarterShoes[i].Code;
                var palette = db.StarterShoes[i].Palettes.Count > 0 ? db.StarterShoes[i].DefaultPalette : "";
                this._shoeFutures[i] =GameContext.CharacterDesignDatabase.LoadIndividualIcon(code, palette, false);
                this._activeShoeFutureIndices.Add(i); 
            }
        }

        /// <summary>
        /// The overlay sends JSON with numeric "left" and "top" fields in its own units.
        /// </summary>
        private void OnUpdateCharacterCreatorPosition(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            _characterPosition = new Vector2F((float)blob.GetDouble("left"), (float)blob.GetDouble("top"));
        }

        /// <summary>
        /// The overlay reports that it is shown, which lets Update and IsVisible proceed.
        /// </summary>
        private void OnShow(String arg) {
            _active = true;
        }

        /// <summary>
        /// Closes from the game side only. _active and the backups stay set until the overlay
        /// answers with OnHide.
        /// </summary>
        public void Hide() {
            if (!_open) {
                return;
            }

            _open = false;
            var overlay = ClientContext.WebOverlayRenderer;
            overlay.Call("closeCharacterCreator");
        }

        /// <summary>
        /// Ignored unless active, so duplicate hide events do nothing. The outfit copies are
        /// dropped but _current is kept. The next Show therefore reuses the edited design and takes
        /// its backup from it. The player's vanity state is reset and the icons are released.
        /// </summary>
        private void OnHide(String arg) {
            if (!_active) {
                return;
            }

            _open = false;
            _active = false;
            _backup = null;
            _previewBackup = null;
            _delayLoadOutfit = true;
            _delayLoadDesign = true;
            _outfitCurrent = null;
            _outfitBackup = null;
            ClientContext.PlayerFacade.ResetVanity();
            ClearIcons();
        }

        /// <summary>
        /// Reset clears _open, so the Show call here is not skipped. It reopens on the Char tab
        /// with the same first-time flag.
        /// </summary>
        public void Refresh() {
            var show = _open;
            Reset();
            this.CurrentTab = CharCreatorTab.Char;
            if (show) Show(_firstShow);
        }

        /// <summary>
        /// Rebuilds the last played design and outfit from their stored blobs and applies them to
        /// the player. If restoring fails, or nothing is stored, the working copy is nulled, so the
        /// next Show takes it from the player. The design goes through Validate but the outfit does
        /// not. Indices are not updated here; Update does that when it captures the backup.
        /// </summary>
        public void ApplyLastPlayedCharacterDesign() {
            Blob characterDesign, characterOutfit;
            var hasDesign = ClientContext.LastPlayedCharacter.TryGetCharDesign(out characterDesign);
            var hasOutfit = ClientContext.LastPlayedCharacter.TryGetOutfit(out characterOutfit);
            if (hasDesign) {
                try {
                    var design = new CharacterDesign();
                    design.ChangeRevision();
                    design.Restore(characterDesign);
                    design.Validate();
                    ClientContext.PlayerFacade.SetCharacterDesign(design);
                    _current = design;
                }
                catch (Exception ex) {
                    Logger.WriteLine("Unable to load prviously played character design: " + ex);
                    _current = null;
                }
            }
            else {
                _current = null;
            }

            if (hasOutfit) {
                try {
                    var outfit = new CharacterOutfit();
                    outfit.Restore(characterOutfit);
                    ClientContext.PlayerFacade.SwapCharacterStarterOutfit(outfit);
                    _outfitCurrent = outfit;
                }
                catch (Exception ex) {
                    Logger.WriteLine("Unable to load prviously played character outfit: " + ex);
                    _outfitCurrent = null;
                }
            }
            else {
                _outfitCurrent = null;
            }
        }

        /// <summary>
        /// Applies a random design and outfit, both requested with true, then rebuilds the indices.
        /// _setup is cleared because the body, and so the skin palette list, may have changed
        /// before SendData.
        /// </summary>
        public void ApplyRandomInitialDesign() {
            var characterDesign = GameContext.CharacterDesignDatabase.RandomDesign(true);
            characterDesign.ChangeRevision();
            var characterOutfit = GameContext.CharacterDesignDatabase.RandomOutfit(true);
            _current = characterDesign;
            ClientContext.PlayerFacade.SetCharacterDesign(_current);
            ClientContext.PlayerFacade.SwapCharacterStarterOutfit(characterOutfit);
            _outfitCurrent = characterOutfit;
            SetValuesFromPlayer(_current, characterOutfit);
            _setup = false;
            SendData();
        }

        /// <summary>
        /// Same as ApplyRandomInitialDesign except that the design is requested with false. The
        /// outfit is swapped before the design is set.
        /// </summary>
        private void RandomiseCharacter(string args) {
            var characterDesign = GameContext.CharacterDesignDatabase.RandomDesign(false);
            characterDesign.ChangeRevision();
            _current = characterDesign;
            var characterOutfit = GameContext.CharacterDesignDatabase.RandomOutfit(true);
            ClientContext.PlayerFacade.SwapCharacterStarterOutfit(characterOutfit);
            _outfitCurrent = characterOutfit;
            ClientContext.PlayerFacade.SetCharacterDesign(_current);
            SetValuesFromPlayer(_current, _outfitCurrent);
            _setup = false;
            SendData();
        }

        /// <summary>
        /// Builds the static part of the overlay data: for each option of each control, its palette
        /// icons and a palette "max" count. The keys match the control names that PrepareDataBlob
        /// uses. The caller owns the returned blob and must deallocate it.
        /// </summary>
        private Blob GetCategoryDataBlob() {
            var blob = BlobAllocator.Blob(true);
            var database = GameContext.CharacterDesignDatabase;

            // Create palette data for one set of Char options
            for (var i = 0; i < this._body.Palettes.Count; i++) {
                var paletteSetting = blob.FetchBlob("Char_4").FetchBlob(IntegerStrings.ToString(0)).FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(i));
                Palette palette;
                GameContext.PaletteDatabase.TryGetPalette(this._body.Palettes[i], out palette);
                paletteSetting.SetString("icon", palette.Icon);
            }
            // For example, a body with 3 palettes gives icons under keys 0, 1 and 2 and a max of
            // 3.
            blob.FetchBlob("Char_4").FetchBlob(IntegerStrings.ToString(0)).FetchBlob("palettes").SetLong("max", this._body.Palettes.Count);

            // Create palette data for each Hair option
            for (var i = 0; i < database.Hairs.Count; i++) {
                var setting = blob.FetchBlob("Hair_1").FetchBlob(IntegerStrings.ToString(i));
                var accessory = database.Hairs[i];
                for (var j = 0; j < accessory.Palettes.Count; j++) {
                    var paletteSetting = setting.FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(j));
                    Palette palette;
                    GameContext.PaletteDatabase.TryGetPalette(accessory.Palettes[j], out palette);
                    paletteSetting.SetString("icon", palette.Icon);
                }
                setting.FetchBlob("palettes").SetLong("max", accessory.Palettes.Count);
            }

            // Create palette data for each Eyes option
            for (var i = 0; i < database.Eyes.Count; i++) {
                var setting = blob.FetchBlob("Eyes_1").FetchBlob(IntegerStrings.ToString(i));
                var accessory = database.Eyes[i];
                for (var j = 0; j < accessory.Palettes.Count; j++) {
                    var paletteSetting = setting.FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(j));
                    Palette palette;
                    GameContext.PaletteDatabase.TryGetPalette(accessory.Palettes[j], out palette);
                    paletteSetting.SetString("icon", palette.Icon);
                }
                setting.FetchBlob("palettes").SetLong("max", accessory.Palettes.Count);
            }

            // Create palette data for each Shirt option
            for (var i = 0; i < database.StarterShirts.Count; i++) {
                var setting = blob.FetchBlob("Clothing_1").FetchBlob(IntegerStrings.ToString(i));
                var accessory = database.StarterShirts[i];
                for (var j = 0; j < accessory.Palettes.Count; j++) {
                    var paletteSetting = setting.FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(j));
                    Palette palette;
                    GameContext.PaletteDatabase.TryGetPalette(accessory.Palettes[j], out palette);
                    paletteSetting.SetString("icon", palette.Icon);
                }
                setting.FetchBlob("palettes").SetLong("max", accessory.Palettes.Count);
            }

            // Create palette data for each Trousers option
            for (var i = 0; i < database.StarterTrousers.Count; i++) {
                var setting = blob.FetchBlob("Clothing_3").FetchBlob(IntegerStrings.ToString(i));
                var accessory = database.StarterTrousers[i];
                for (var j = 0; j < accessory.Palettes.Count; j++) {
                    var paletteSetting = setting.FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(j));
                    Palette palette;
                    GameContext.PaletteDatabase.TryGetPalette(accessory.Palettes[j], out palette);
                    paletteSetting.SetString("icon", palette.Icon);
                }
                setting.FetchBlob("palettes").SetLong("max", accessory.Palettes.Count);
            }

            // Create palette data for each Shoe option
            for (var i = 0; i < database.StarterShoes.Count; i++) {
                var setting = blob.FetchBlob("Clothing_5").FetchBlob(IntegerStrings.ToString(i));
                var accessory = database.StarterShoes[i];
                for (var j = 0; j < accessory.Palettes.Count; j++) {
                    var paletteSetting = setting.FetchBlob("palettes").FetchBlob(IntegerStrings.ToString(j));
                    Palette palette;
                    GameContext.PaletteDatabase.TryGetPalette(accessory.Palettes[j], out palette);
                    paletteSetting.SetString("icon", palette.Icon);
                }
                setting.FetchBlob("palettes").SetLong("max", accessory.Palettes.Count);
            }

            return blob;
        }

        /// <summary>
        /// One blob that lives as long as the controller. Each PrepareDataBlob rewrites the same
        /// keys in place, so values from earlier calls remain unless overwritten.
        /// </summary>
        private readonly Blob DataBlob;
        /// <summary>
        /// Fills DataBlob with the max and selected value for each control. The palette setup data
        /// is merged in only when _setup is false. Clothing keys use 1, 3 and 5, matching
        /// GetCategoryDataBlob.
        /// </summary>
        private void PrepareDataBlob() {
            if (_speciesEntry == null) this._speciesEntry = GameContext.CharacterDesignDatabase.PlayableSpecies[0];
            if (this._body == null) this._body = this._speciesEntry.Male;
            var database = GameContext.CharacterDesignDatabase;
            var blob = this.DataBlob;
            if (!this._setup) {
                this._setup = true;
                var setupData = blob.FetchBlob("Setup_Data");
                var catData = GetCategoryDataBlob();
                setupData.MergeFrom(catData, false);
                Blob.Deallocate(ref catData);
            }

            blob.FetchBlob("Char_1").SetLong("max", 2);
            blob.FetchBlob("Char_1").PrepareStringList("icons", 2);
            blob.FetchBlob("Char_1").SetStringList("icons", 0, this._speciesEntry.Male.Icon);
            blob.FetchBlob("Char_1").SetStringList("icons", 1, this._speciesEntry.Female.Icon);
            // Compared by reference with the species' male body. Any other body, including one
            // from another species, reports 1.
            blob.FetchBlob("Char_1").SetLong("value", this._body == this._speciesEntry.Male ? 0 : 1);
            
            blob.FetchBlob("Char_2").SetLong("max", GameContext.CharacterDesignDatabase.PlayableSpecies.Count);
            blob.FetchBlob("Char_2").PrepareStringList("icons", GameContext.CharacterDesignDatabase.PlayableSpecies.Count);
            for (var i = 0; i < GameContext.CharacterDesignDatabase.PlayableSpecies.Count; i++) blob.FetchBlob("Char_2").SetStringList("icons", i, GameContext.CharacterDesignDatabase.PlayableSpecies[i].Icon);
            blob.FetchBlob("Char_2").SetLong("value", GameContext.CharacterDesignDatabase.PlayableSpecies.IndexOf(this._speciesEntry));
            blob.FetchBlob("Char_3").SetLong("max", database.AvatarCompatiblePersonalities.Count);
            blob.FetchBlob("Char_3").SetLong("value", this._personalityIdx);
            // Skin has a single option, 0, whose palettes are the body's skin colours built in
            // GetCategoryDataBlob.
            blob.FetchBlob("Char_4").SetLong("value", 0);
            blob.FetchBlob("Char_4").FetchBlob("palettes").SetLong("value", this._skinColorIdx);
            
            blob.FetchBlob("Hair_1").SetLong("max", database.Hairs.Count);
            blob.FetchBlob("Hair_1").SetLong("value", this._hairIdx);
            blob.FetchBlob("Hair_1").FetchBlob("palettes").SetLong("value", this._hairColorIdx);
            blob.FetchBlob("Eyes_1").SetLong("max", database.Eyes.Count);
            blob.FetchBlob("Eyes_1").SetLong("value", this._eyesIdx);
            blob.FetchBlob("Eyes_1").FetchBlob("palettes").SetLong("value", this._eyeColourIdx);
            blob.FetchBlob("Clothing_1").SetLong("max", database.StarterShirts.Count);
            blob.FetchBlob("Clothing_1").SetLong("value", this._shirtIdx);
            blob.FetchBlob("Clothing_1").FetchBlob("palettes").SetLong("value", this._shirtColourIdx);
            blob.FetchBlob("Clothing_3").SetLong("max", database.StarterTrousers.Count);
            blob.FetchBlob("Clothing_3").SetLong("value", this._trousersIdx);
            blob.FetchBlob("Clothing_3").FetchBlob("palettes").SetLong("value", this._trousersColourIdx);
            blob.FetchBlob("Clothing_5").SetLong("max", database.StarterShoes.Count);
            blob.FetchBlob("Clothing_5").SetLong("value", this._shoesIdx);
            blob.FetchBlob("Clothing_5").FetchBlob("palettes").SetLong("value", this._shoesColourIdx);
        }

        /// <summary>
        /// Refreshes DataBlob and sends the whole of it as text to the overlay's setData.
        /// </summary>
        public void SendData() {
            var overlay = ClientContext.WebOverlayRenderer;
            PrepareDataBlob();
            overlay.Call("setData", DataBlob.ToString());
        }

        /// <summary>
        /// _name is the last name typed in the overlay. _nameBackup is the name given by
        /// SetCharacterDisplayName; cancel and cancelPreview put it back, and it is also used when
        /// the field is emptied.
        /// </summary>
        private string _name = null;
        private string _nameBackup = null;
        private bool _nameChangerSelected = false;

        /// <summary>
        /// Sets both the typed name and the restore point, and shows the name in the overlay.
        /// </summary>
        public void SetCharacterDisplayName(string name) {
            _name = name;
            _nameBackup = name;
            ClientContext.WebOverlayRenderer.Call("charDesignerSetName", name);
        }

        /// <summary>
        /// When true, Update takes its backup from the player's live design or outfit. When false,
        /// it takes it from the working copy that Show found already set.
        /// </summary>
        private bool _delayLoadDesign = true;
        private bool _delayLoadOutfit = true;

        private void OnChange(string arg) {
            ProcessChanges(arg);
        }

        /// <summary>
        /// Null or unchanged input is ignored. An emptied field falls back to the backup name. The
        /// nickname changes on every edit, not only when the user accepts.
        /// </summary>
        private void OnNameChange(string arg) {
            if (arg != null && _name != arg) {
                _name = arg;
                if (_name.IsNullOrEmpty()) _name = _nameBackup;
                if (!_name.IsNullOrEmpty()) ClientContext.PlayerFacade.ChangePlayerNickname(_name);
            }
        }

        /// <summary>
        /// Maps a design and outfit back to indices. An unknown species, hair, eye, palette or
        /// personality code becomes index 0. A missing clothing item, or one not in the starter
        /// lists, sets index 0 with a null entry, so ProcessChanges will not touch that slot. It
        /// sends the hair, eye and clothing pages and the clothing-tab state to the overlay, then
        /// stores clones as the working copies.
        /// </summary>
        private void SetValuesFromPlayer(CharacterDesign design, CharacterOutfit outfit) {
            var db = GameContext.CharacterDesignDatabase;
            var speciesList = GameContext.CharacterDesignDatabase.PlayableSpecies;
            var isOutfitOutOfDate = !GameContext.CharacterDesignDatabase.IsStarterOutfit(outfit);

            this._speciesIdx = Math.Max(0, speciesList.FindIndex(x => x.Code == design.Species));
            this._speciesEntry = speciesList[this._speciesIdx];
            // Any gender text other than "male" selects the female body.
            this._genderIdx = design.Gender == "male" ? 0 : 1;
            this._body = this._genderIdx == 0 ? this._speciesEntry.Male : this._speciesEntry.Female;
            // FindIndex returns -1 when the palette is absent, and Math.Max turns that into 0, the
            // body's first palette.
            this._skinColorIdx = Math.Max(0, this._body.Palettes.FindIndex((x) => x == design.Model.Palette));
            if (this._body.Palettes.Count == 0) {
                this._skinColorIdx = 0;
                this._skinColor = null;
            } else {
                this._skinColorIdx = this._skinColorIdx % this._body.Palettes.Count;
                this._skinColor = this._body.Palettes[this._skinColorIdx];
            }

            this._hairIdx = Math.Max(0, db.Hairs.FindIndex(x => x.Code == design.Hair.Model));
            if (db.Hairs.Count == 0) {
                this._hairIdx = 0;
                this._hair = null;
            } else {
                this._hairIdx = this._hairIdx % db.Hairs.Count;
                this._hair = db.Hairs[this._hairIdx];
            }
            // The colour index is searched in the palettes of the hair just chosen. When the
            // design's hair code was unknown, that is hair 0's palette list.
            if (db.Hairs.Count > 0) this._hairColorIdx = Math.Max(0, db.Hairs[this._hairIdx].Palettes.FindIndex(x => x == design.Hair.Palette));
            if (db.Hairs.Count == 0 || db.Hairs[this._hairIdx].Palettes.Count == 0) {
                this._hairColorIdx = 0;
                this._hairColor = null;
            } else {
                this._hairColorIdx = this._hairColorIdx % db.Hairs[this._hairIdx].Palettes.Count;
                this._hairColor = db.Hairs[this._hairIdx].Palettes[this._hairColorIdx];
            }
            // Snaps the page to the selected hair. For example, index 27 gives 20*(27/20)=20.
            this._hairPageOffset = ItemsPerPage * (this._hairIdx / ItemsPerPage);
            var blob = BlobAllocator.Blob(true);
            blob.SetLong("offset", this._hairPageOffset);
            blob.SetBool("preview", false);
            blob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
            blob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
            ClientContext.WebOverlayRenderer.Call("updateHairOffset", blob.ToString());
            Blob.Deallocate(ref blob);

            this._eyesIdx = Math.Max(0, db.Eyes.FindIndex(x => x.Code == design.Eyes.Model));
            if (db.Eyes.Count == 0) {
                this._eyesIdx = 0;
                this._eyes = null;
            } else {
                this._eyesIdx = this._eyesIdx % db.Eyes.Count;
                this._eyes = db.Eyes[this._eyesIdx];
            }
            if (db.Eyes.Count > 0) this._eyeColourIdx = Math.Max(0, db.Eyes[this._eyesIdx].Palettes.FindIndex(x => x == design.Eyes.Palette));
            if (db.Eyes.Count == 0 || db.Eyes[this._eyesIdx].Palettes.Count == 0) {
                this._eyeColourIdx = 0;
                this._eyeColour = null;
            } else {
                this._eyeColourIdx = this._eyeColourIdx % db.Eyes[this._eyesIdx].Palettes.Count;
                this._eyeColour = db.Eyes[this._eyesIdx].Palettes[this._eyeColourIdx];
            }
            this._eyesPageOffset = ItemsPerPage * (this._eyesIdx / ItemsPerPage);
            var eyesBlob = BlobAllocator.Blob(true);
            eyesBlob.SetLong("offset", this._eyesPageOffset);
            eyesBlob.SetBool("preview", false);
            eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
            eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
            ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
            Blob.Deallocate(ref eyesBlob);
            
            var shirtItem = outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shirt) as ClothingItem;
            // -1 marks a missing shirt or a code outside the starter shirts. It is not clamped to
            // 0 as the hair index is, so the null entry can be recorded below.
            this._shirtIdx = shirtItem == null ? -1 : db.StarterShirts.FindIndex(x => x.Code == shirtItem.GetItemCode());
            if (db.StarterShirts.Count == 0 || this._shirtIdx == -1) {
                this._shirtIdx = 0;
                this._shirt = null;
            } else {
                this._shirtIdx = this._shirtIdx % db.StarterShirts.Count;
                this._shirt = db.StarterShirts[this._shirtIdx];
            }
            // The colour is searched only when a matching starter shirt was found.
            if (shirtItem != null && this._shirt != null && db.StarterShirts.Count > 0) this._shirtColourIdx = Math.Max(0, this._shirt.Palettes.FindIndex(x => x == shirtItem.Palette));
            if (this._shirt == null || shirtItem == null || db.StarterShirts.Count == 0 || this._shirt.Palettes.Count == 0) {
                this._shirtColourIdx = 0;
                this._shirtColour = null;
            } else {
                this._shirtColourIdx = this._shirtColourIdx % this._shirt.Palettes.Count;
                this._shirtColour = this._shirt.Palettes[this._shirtColourIdx];
            }
            
            var trouserItem = outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Trousers) as ClothingItem;
            this._trousersIdx = trouserItem == null ? -1 : db.StarterTrousers.FindIndex(x => x.Code == trouserItem.GetItemCode());
            if (db.StarterTrousers.Count == 0 || this._trousersIdx == -1) {
                this._trousersIdx = 0;
                this._trouser = null;
            } else {
                this._trousersIdx = this._trousersIdx % db.StarterTrousers.Count;
                this._trouser = db.StarterTrousers[this._trousersIdx];
            }
            if (trouserItem != null && this._trouser != null && db.StarterTrousers.Count > 0) this._trousersColourIdx = Math.Max(0, this._trouser.Palettes.FindIndex(x => x == trouserItem.Palette));
            if (this._trouser == null || trouserItem == null || db.StarterTrousers.Count == 0 || this._trouser.Palettes.Count == 0) {
                this._trousersColourIdx = 0;
                this._trousersColour = null;
            } else {
                this._trousersColourIdx = this._trousersColourIdx % this._trouser.Palettes.Count;
                this._trousersColour = this._trouser.Palettes[this._trousersColourIdx];
            }
            
            var shoeItem = outfit.GetClothingInSlot(CharacterOutfit.ClothingSlot.Shoes) as ClothingItem;
            this._shoesIdx = shoeItem == null ? -1 :  db.StarterShoes.FindIndex(x => x.Code == shoeItem.GetItemCode());
            if (db.StarterShoes.Count == 0 || this._shoesIdx == -1) {
                this._shoesIdx = 0;
                this._shoes = null;
            } else {
                this._shoesIdx = this._shoesIdx % db.StarterShoes.Count;
                this._shoes = db.StarterShoes[this._shoesIdx];
            }
            if (shoeItem != null && this._shoes != null && db.StarterShoes.Count > 0) this._shoesColourIdx = Math.Max(0, this._shoes.Palettes.FindIndex(x => x == shoeItem.Palette));
            if (this._shoes == null || shoeItem == null || db.StarterShoes.Count == 0 || this._shoes.Palettes.Count == 0) {
                this._shoesColourIdx = 0;
                this._shoesColour = null;
            } else {
                this._shoesColourIdx = this._shoesColourIdx % this._shoes.Palettes.Count;
                this._shoesColour = this._shoes.Palettes[this._shoesColourIdx];
            }

            this._personalityIdx = Math.Max(0, db.AvatarCompatiblePersonalities.FindIndex(x => x.Code == design.Personality));
            if (db.AvatarCompatiblePersonalities.Count == 0) {
                this._personalityIdx = 0;
                this._personality = null;
            } else {
                this._personalityIdx = this._personalityIdx % db.AvatarCompatiblePersonalities.Count;
                this._personality = db.AvatarCompatiblePersonalities[this._personalityIdx];
            }

            this.ShirtPageOffset = ItemsPerClothingPage * (this._shirtIdx / ItemsPerClothingPage);
            this.TrousersPageOffset = ItemsPerClothingPage * (this._trousersIdx / ItemsPerClothingPage);
            this.ShoesPageOffset = ItemsPerClothingPage * (this._shoesIdx / ItemsPerClothingPage);
            var clothingBlob = BlobAllocator.Blob(true);
            clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
            clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
            clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
            clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetBool("preview", false);
            ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
            // Sends "True" when the outfit is not a starter outfit, so the overlay can block
            // clothing edits it cannot represent.
            ClientContext.WebOverlayRenderer.Call("disableCharacterCreatorClothingTab", isOutfitOutOfDate.ToString());
            Blob.Deallocate(ref clothingBlob);
            
            // Clones the inputs, so later changes to the caller's objects do not reach the working
            // copies.
            _current = design.Clone();
            _outfitCurrent = outfit.Clone();
        }

        /// <summary>
        /// Reads the overlay's full selection JSON, treating a missing value as 0. Each index is
        /// wrapped with modulo by its list count; for example, hair 23 with 20 hairs becomes 3. It
        /// applies the resulting design, and a starter outfit when one can be built, then stores
        /// the design as the working copy.
        /// </summary>
        private void ProcessChanges(string json) {
            var db = GameContext.CharacterDesignDatabase;
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(json);

            var prevSpeciesIdx = this._speciesIdx;
            var prevGenderIdx = this._genderIdx;

            this._speciesIdx = (int)blob.FetchBlob("Char_2").GetLong("value", 0);
            var speciesList = GameContext.CharacterDesignDatabase.PlayableSpecies;
            this._speciesIdx = this._speciesIdx % speciesList.Count;
            this._speciesEntry = speciesList[this._speciesIdx];
            // Only 0 and 1 are meaningful, so any value is reduced modulo 2.
            this._genderIdx = (int)blob.FetchBlob("Char_1").GetLong("value", 0) % 2;
            var body = this._genderIdx == 0 ? this._speciesEntry.Male : this._speciesEntry.Female;

            // The skin palette list in the setup data belongs to the old body, so it must be
            // rebuilt. SendData at the end is triggered by this flag.
            if (this._speciesIdx != prevSpeciesIdx || this._genderIdx != prevGenderIdx) this._setup = false;

            this._personalityIdx = (int)blob.FetchBlob("Char_3").GetLong("value", 0);
            if (db.AvatarCompatiblePersonalities.Count == 0) {
                this._personalityIdx = 0;
                this._personality = null;
            } else {
                this._personalityIdx = this._personalityIdx % db.AvatarCompatiblePersonalities.Count;
                this._personality = db.AvatarCompatiblePersonalities[this._personalityIdx];
            }

            // Wrapped against the new body's palettes held in the local variable, because _body is
            // not updated until later.
            this._skinColorIdx = (int)blob.FetchBlob("Char_4").FetchBlob("palettes").GetLong("value", 0);
            if (body.Palettes.Count == 0) {
                this._skinColorIdx = 0;
                this._skinColor = null;
            } else {
                this._skinColorIdx = this._skinColorIdx % body.Palettes.Count;
                this._skinColor = body.Palettes[this._skinColorIdx];
            }

            this._hairIdx = (int)blob.FetchBlob("Hair_1").GetLong("value", 0);
            if (db.Hairs.Count == 0) {
                this._hairIdx = 0;
                this._hair = null;
            } else {
                this._hairIdx = this._hairIdx % db.Hairs.Count;
                this._hair = db.Hairs[this._hairIdx];
            }
            // The colour index is wrapped against the palettes of the hair just selected, so
            // switching hair cannot leave a colour out of range.
            this._hairColorIdx = (int)blob.FetchBlob("Hair_1").FetchBlob("palettes").GetLong("value", 0);
            if (db.Hairs.Count == 0 || db.Hairs[this._hairIdx].Palettes.Count == 0) {
                this._hairColorIdx = 0;
                this._hairColor = null;
            } else {
                this._hairColorIdx = this._hairColorIdx % db.Hairs[this._hairIdx].Palettes.Count;
                this._hairColor = db.Hairs[this._hairIdx].Palettes[this._hairColorIdx];
            }
            // The page follows the selection with preview false, so choosing an item jumps the
            // page to it.
            this._hairPageOffset = ItemsPerPage * (this._hairIdx / ItemsPerPage);
            var hairBlob = BlobAllocator.Blob(true);
            hairBlob.SetLong("offset", this._hairPageOffset);
            hairBlob.SetBool("preview", false);
            hairBlob.SetLong("number", this._hairPageOffset / ItemsPerPage + 1);
            hairBlob.SetLong("max", (HairIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
            ClientContext.WebOverlayRenderer.Call("updateHairOffset", hairBlob.ToString());
            Blob.Deallocate(ref hairBlob);

            this._eyesIdx = (int)blob.FetchBlob("Eyes_1").GetLong("value", 0);
            if (db.Eyes.Count == 0) {
                this._eyesIdx = 0;
                this._eyes = null;
            } else {
                this._eyesIdx = this._eyesIdx % db.Eyes.Count;
                this._eyes = db.Eyes[this._eyesIdx];
            }
            this._eyeColourIdx = (int)blob.FetchBlob("Eyes_1").FetchBlob("palettes").GetLong("value", 0);
            if (db.Eyes.Count == 0 || db.Eyes[this._eyesIdx].Palettes.Count == 0) {
                this._eyeColourIdx = 0;
                this._eyeColour = null;
            } else {
                this._eyeColourIdx = this._eyeColourIdx % db.Eyes[this._eyesIdx].Palettes.Count;
                this._eyeColour = db.Eyes[this._eyesIdx].Palettes[this._eyeColourIdx];
            }
            this._eyesPageOffset = ItemsPerPage * (this._eyesIdx / ItemsPerPage);
            var eyesBlob = BlobAllocator.Blob(true);
            eyesBlob.SetLong("offset", this._eyesPageOffset);
            eyesBlob.SetBool("preview", false);
            eyesBlob.SetLong("number", this._eyesPageOffset / ItemsPerPage + 1);
            eyesBlob.SetLong("max", (EyeIcons.Length + ItemsPerPage - 1) / ItemsPerPage);
            ClientContext.WebOverlayRenderer.Call("updateEyesOffset", eyesBlob.ToString());
            Blob.Deallocate(ref eyesBlob);

            // Skipped when the outfit had no starter shirt, so the shirt index and colour stay as
            // SetValuesFromPlayer left them. The same holds for trousers and shoes below.
            if (this._shirt != null) {
                this._shirtIdx = (int)blob.FetchBlob("Clothing_1").GetLong("value", 0);
                if (db.StarterShirts.Count == 0) {
                    this._shirtIdx = 0;
                    this._shirt = null;
                } else {
                    this._shirtIdx = this._shirtIdx % db.StarterShirts.Count;
                    this._shirt = db.StarterShirts[this._shirtIdx];
                }
                this._shirtColourIdx = (int)blob.FetchBlob("Clothing_1").FetchBlob("palettes").GetLong("value", 0);
                if (db.StarterShirts.Count == 0 || db.StarterShirts[this._shirtIdx].Palettes.Count == 0) {
                    this._shirtColourIdx = 0;
                    this._shirtColour = null;
                } else {
                    this._shirtColourIdx = this._shirtColourIdx % db.StarterShirts[this._shirtIdx].Palettes.Count;
                    this._shirtColour = db.StarterShirts[this._shirtIdx].Palettes[this._shirtColourIdx];
                }
            }
            if (this._trouser != null) {
                this._trousersIdx = (int)blob.FetchBlob("Clothing_3").GetLong("value", 0);
                if (db.StarterTrousers.Count == 0) {
                    this._trousersIdx = 0;
                    this._trouser = null;
                } else {
                    this._trousersIdx = this._trousersIdx % db.StarterTrousers.Count;
                    this._trouser = db.StarterTrousers[this._trousersIdx];
                }
                this._trousersColourIdx = (int)blob.FetchBlob("Clothing_3").FetchBlob("palettes").GetLong("value", 0);
                if (db.StarterTrousers.Count == 0 || db.StarterTrousers[this._trousersIdx].Palettes.Count == 0) {
                    this._trousersColourIdx = 0;
                    this._trousersColour = null;
                } else {
                    this._trousersColourIdx = this._trousersColourIdx % db.StarterTrousers[this._trousersIdx].Palettes.Count;
                    this._trousersColour = db.StarterTrousers[this._trousersIdx].Palettes[this._trousersColourIdx];
                }
            }
            if (this._shoes != null) {
                this._shoesIdx = (int)blob.FetchBlob("Clothing_5").GetLong("value", 0);
                if (db.StarterShoes.Count == 0) {
                    this._shoesIdx = 0;
                    this._shoes = null;
                } else {
                    this._shoesIdx = this._shoesIdx % db.StarterShoes.Count;
                    this._shoes = db.StarterShoes[this._shoesIdx];
                }
                this._shoesColourIdx = (int)blob.FetchBlob("Clothing_5").FetchBlob("palettes").GetLong("value", 0);
                if (db.StarterShoes.Count == 0 || db.StarterShoes[this._shoesIdx].Palettes.Count == 0) {
                    this._shoesColourIdx = 0;
                    this._shoesColour = null;
                } else {
                    this._shoesColourIdx = this._shoesColourIdx % db.StarterShoes[this._shoesIdx].Palettes.Count;
                    this._shoesColour = db.StarterShoes[this._shoesIdx].Palettes[this._shoesColourIdx];
                }
            }

            // Recomputed for all three slots, including skipped ones, whose indices were set to 0
            // by SetValuesFromPlayer.
            this.ShirtPageOffset = ItemsPerClothingPage * (this._shirtIdx / ItemsPerClothingPage);
            this.TrousersPageOffset = ItemsPerClothingPage * (this._trousersIdx / ItemsPerClothingPage);
            this.ShoesPageOffset = ItemsPerClothingPage * (this._shoesIdx / ItemsPerClothingPage);
            var clothingBlob = BlobAllocator.Blob(true);
            clothingBlob.SetLong("shirtOffset", ShirtPageOffset);
            clothingBlob.SetLong("trousersOffset", TrousersPageOffset);
            clothingBlob.SetLong("shoesOffset", ShoesPageOffset);
            clothingBlob.SetLong("shirtNumber", ShirtPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("shirtMax", (ShirtIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetLong("trousersNumber", TrousersPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("trousersMax", (TrouserIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetLong("shoesNumber", ShoesPageOffset / ItemsPerClothingPage + 1);
            clothingBlob.SetLong("shoesMax", (ShoeIcons.Length + ItemsPerClothingPage - 1) / ItemsPerClothingPage);
            clothingBlob.SetBool("preview", false);
            ClientContext.WebOverlayRenderer.Call("updateClothingOffsets", clothingBlob.ToString());
            Blob.Deallocate(ref clothingBlob);

            // _body is committed only now, after every read, so PrepareDataBlob uses the new body.
            // Missing entries become empty codes in the design built next.
            this._body = body;

            // ReSharper disable once ExpressionIsAlwaysNull
            var characterDesign = new CharacterDesign() {
                Species = this._speciesEntry == null ? "" : this._speciesEntry.Code,
                Gender = this._genderIdx == 0 ? "male" : "female",
                Hair = new CharacterDesign.DesignEntry(this._hair == null ? "" : this._hair.Code, this._hairColor == null ? "" : this._hairColor),
                Eyes = new CharacterDesign.DesignEntry(this._eyes == null ? "" : this._eyes.Code, this._eyeColour == null ? "" : this._eyeColour),
                Personality = this._personality == null ? "" : this._personality.Code
            };
            characterDesign.ChangeRevision();
            // The body model is looked up from the species code just written. The gender text
            // therefore has to match a body the species can return.
            characterDesign.Model.Model = GameContext.CharacterDesignDatabase.GetSpeciesByCode(characterDesign.Species).GetBodyByGender(characterDesign.Gender).Model;
            characterDesign.Model.Palette = this._skinColor == null ? "" : this._skinColor;
            ClientContext.PlayerFacade.SetCharacterDesign(characterDesign);
            // A new outfit is built only when all three clothing slots are known, a current outfit
            // exists, and it has no accessory or hat. It replaces the player's outfit only if the
            // database accepts it as a starter outfit; otherwise the outfit is left unchanged.
            if (this._shirt != null && this._trouser != null && this._shoes != null && this._outfitCurrent != null && this._outfitCurrent.GetClothingInSlot(CharacterOutfit.ClothingSlot.Accessory) == Item.NullItem && this._outfitCurrent.GetClothingInSlot(CharacterOutfit.ClothingSlot.Hat) == Item.NullItem) {
                var outfit = new CharacterOutfit();
                var shirtAccessoryBlob = GameContext.CharacterDesignDatabase.ConvertToClothingItem(this._shirt.Code, this._shirtColour);
                var trousersAccessoryBlob = GameContext.CharacterDesignDatabase.ConvertToClothingItem(this._trouser.Code, this._trousersColour);
                var shoesAccessoryBlob = GameContext.CharacterDesignDatabase.ConvertToClothingItem(this._shoes.Code, this._shoesColour);
                outfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Shirt, shirtAccessoryBlob);
                outfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Trousers, trousersAccessoryBlob);
                outfit.EquipClothingInSlot(CharacterOutfit.ClothingSlot.Shoes, shoesAccessoryBlob);
                if (GameContext.CharacterDesignDatabase.IsStarterOutfit(outfit)) {
                    ClientContext.PlayerFacade.SwapCharacterStarterOutfit(outfit);
                    _outfitCurrent = outfit;
                }
            }
            // Keeps the public page offset in step with the page just sent for the visible tab.
            if (this.CurrentTab == CharCreatorTab.Hair) CurrentPageOffset = this._hairPageOffset;
            else if (this.CurrentTab == CharCreatorTab.Eyes) CurrentPageOffset = this._eyesPageOffset;

            _current = characterDesign.Clone();
            _current.ChangeRevision();
            // Without a species or gender change the overlay already holds the values it sent, so
            // the data is resent only when the palette setup was cleared.
            if (!_setup) SendData();
        }

        /// <summary>
        /// Each button press turns as far as a 10-pixel drag would. Right subtracts and left adds,
        /// and any other argument throws.
        /// </summary>
        private void RotateButtonClick(string args) {
            switch (args) {
            case "right":
                this._rotation -= 10.0 / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
                break;
            case "left":
                this._rotation += 10.0 / Constants.CharacterCreatorMouseDragRotationSensitivityDivisor;
                break;
            default:
                throw new Exception("Invalid direction for rotation of character creation.");
            }
        }

        private void OnAccept(String arg) {
            AcceptCharacterCreator();
        }

        /// <summary>
        /// The edits were applied to the player as they were made, so accepting only closes the
        /// creator. On the first opening it also sets the nickname to the name typed, if any.
        /// </summary>
        public void AcceptCharacterCreator() {
            if (_firstShow) {
                if (!_name.IsNullOrEmpty()) ClientContext.PlayerFacade.ChangePlayerNickname(_name);
            }
            Hide();
        }

        private void OnCancel(String arg) {
            CancelCharacterCreator();
        }

        /// <summary>
        /// Restores the design captured by Update, and restores the outfit only if it is a starter
        /// outfit. If no backup was captured, for example because the design was still
        /// uninitialized, the player keeps the edits. The name is restored and the creator closes.
        /// </summary>
        public void CancelCharacterCreator() {
            if (_backup != null && !_backup.IsUninitialized()) {
                if (GameContext.CharacterDesignDatabase.IsStarterOutfit(_outfitBackup)) {
                    ClientContext.PlayerFacade.SwapCharacterStarterOutfit(_outfitBackup);
                }
                ClientContext.PlayerFacade.SetCharacterDesign(_backup);
            }
            if (_nameBackup != null) ClientContext.PlayerFacade.ChangePlayerNickname(_nameBackup);
            Hide();
        }

        /// <summary>
        /// The stored position is in overlay units; scaling by the UI zoom factor gives screen
        /// units.
        /// </summary>
        public Vector2F GetCharacterPosition() {
            return _characterPosition * Constants.UIZoomFactor;
        }

        /// <summary>
        /// Asks the overlay to recheck its bindings, but only while the creator is open.
        /// </summary>
        public void ValidateBinds() {
            if (this._open) {
                ClientContext.WebOverlayRenderer.Call("validateCharCreatorBinds");
            }
        }

        /// <summary>
        /// Unlike OnHide, this closes without any overlay call and does not clear icons, _current
        /// or the preview snapshots. Vanity is reset only if the overlay had confirmed it was
        /// shown.
        /// </summary>
        public void Reset() {
            if (_active) ClientContext.PlayerFacade.ResetVanity();
            _open = false;
            _active = false;
            _backup = null;
            _delayLoadDesign = true;
            _delayLoadOutfit = true;
            _outfitCurrent = null;
            _outfitBackup = null;
        }

        /// <summary>
        /// Slot anchor points, origins and sizes in overlay units, filled by BindSlots.
        /// MouseHoverCheck scales them by the UI zoom factor.
        /// </summary>
        private Vector2F[] _layout, _layoutOrigins, _layoutSizes;
        const Int32 ItemsPerPage = 20;
        const Int32 ItemsPerClothingPage = 4;

        /// <summary>
        /// Parses three JSON lists sent by the overlay: "layout" and "layoutOrigins" hold left and
        /// top entries, and "layoutSizes" holds width and height entries. Each list replaces its
        /// array, sized from its own list.
        /// </summary>
        public void BindSlots(string arg) {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            const string layoutKey = "layout";
            var layoutBlobList = blob.FetchList(layoutKey);
            this._layout = new Vector2F[layoutBlobList.Count];
            for (var i = 0; i < layoutBlobList.Count; i++) {
                var entry = layoutBlobList[i];
                var itemBlob = entry.Blob();
                this._layout[i] = new Vector2F((float)itemBlob.GetLong("left"), (float)itemBlob.GetLong("top"));
            }
            const string layoutOriginsKey = "layoutOrigins";
            var layoutOriginsBlobList = blob.FetchList(layoutOriginsKey);
            this._layoutOrigins = new Vector2F[layoutOriginsBlobList.Count];
            for (var i = 0; i < layoutOriginsBlobList.Count; i++) {
                var entry = layoutOriginsBlobList[i];
                var itemBlob = entry.Blob();
                this._layoutOrigins[i] = new Vector2F((float)itemBlob.GetLong("left"), (float)itemBlob.GetLong("top"));
            }
            const string layoutSizesKey = "layoutSizes";
            var layoutSizeBlobList = blob.FetchList(layoutSizesKey);
            this._layoutSizes = new Vector2F[layoutSizeBlobList.Count];
            for (var i = 0; i < layoutSizeBlobList.Count; i++) {
                var entry = layoutSizeBlobList[i];
                var itemBlob = entry.Blob();
                this._layoutSizes[i] = new Vector2F((float)itemBlob.GetLong("width"), (float)itemBlob.GetLong("height"));
            }

            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// No bounds check. IsVisibleSlot is the check for this index, and it returns false before
        /// BindSlots has run.
        /// </summary>
        public Vector2F GetSlotPosition(int i) {
            return this._layout[i];
        }

        public Vector2F GetSlotSize(int i) {
            return this._layoutSizes[i];
        }

        /// <summary>
        /// False before BindSlots has run or when the index is past the last slot.
        /// </summary>
        public Boolean IsVisibleSlot(int i) {
            if (this._layout == null || i >= this._layout.Length) return false;
            return true;
        }

        private Int32 _hovering = -1;

        /// <summary>
        /// Sets the hovered slot to the first one whose box holds the mouse, or -1 if none does.
        /// The box spans x from layout.X - w/2 to origin.X + w/2, and y from layout.Y - h/1.5 to
        /// origin.Y + h/4, all scaled by zoom. For example, at zoom 1 with layout and origin at
        /// (100,200) and size (40,60), that is x 80..120 and y 160..215. When not visible, the last
        /// result is kept.
        /// </summary>
        public void MouseHoverCheck() {
            if (IsVisible() && this._layoutSizes != null) {
                var mouseState = ClientContext.InputSource.GetMouseState();
                var h = this._layoutSizes.Length;
                for (var i = 0; i < h; i++) {
                    if (mouseState.X >= this._layout[i].X*Constants.UIZoomFactor - this._layoutSizes[i].X*Constants.UIZoomFactor/2f
                        && mouseState.X <= this._layoutOrigins[i].X*Constants.UIZoomFactor +
                        this._layoutSizes[i].X*Constants.UIZoomFactor/2f
                        && mouseState.Y >= this._layout[i].Y*Constants.UIZoomFactor - this._layoutSizes[i].Y*Constants.UIZoomFactor/1.5f
                        && mouseState.Y <= this._layoutOrigins[i].Y*Constants.UIZoomFactor + this._layoutSizes[i].Y*Constants.UIZoomFactor/4f) {
                        this._hovering = i;
                        return;
                    }
                }
                this._hovering = -1;
            }
        }

        /// <summary>
        /// True while MouseHoverCheck's last run found the mouse over a slot.
        /// </summary>
        public bool IsHovering() {
            return this._hovering != -1;
        }

        /// <summary>
        /// The hovered slot index, or -1 when no slot is hovered.
        /// </summary>
        public Int32 HoverSource() {
            return this._hovering;
        }

        /// <summary>
        /// Zero until BindSlots has supplied a layout.
        /// </summary>
        public Int32 SlotCount() {
            return this._layout != null ? this._layout.Length : 0;
        }

        /// <summary>
        /// Boolean.Parse accepts "true" or "false" in any letter case and throws on anything else.
        /// </summary>
        private void SetTextInputSelected(string args) {
            this._nameChangerSelected = Boolean.Parse(args);
        }

        public Boolean IsTextInputSelected() {
            return this._nameChangerSelected;
        }
    }
}
