/*
 * Runs the mailbox page of the web overlay. It pages through the player's mail, tracks which mail
 * is selected, forwards read, claim and delete actions to ClientContext.PlayerFacade, and
 * hit-tests the mouse against the item slot rectangles the page reports. A mail is addressed as a
 * page start, _offset, plus a position within that page, _selectedMail, and every facade action
 * passes both. The page pushes slot geometry through mailBindSlots. Update handles a pending
 * viewport resize by asking the page to rebind, then runs the hover check. _open is set by Show
 * and Hide, and _active by the page's show and hide callbacks.
 */
namespace Dornenor.Client
{
    using Microsoft.Xna.Framework.Input;
    using Plukit.Base;
    using Dornenor.Core;
    using Dornenor.Items;
    using Dornenor.Journal;
    using Dornenor.Logic;
    using Dornenor.Mail;
    using Dornenor.Rendering;

    public class MailboxController
    {
        private bool _open;
        private bool _active;

        public int SelectedSlotIndex { get; private set; }
        /// <summary>
        /// Slot positions (left, top), origins, and sizes (width, height) from the page, indexed by
        /// slot. Each array has Constants.MaxItemsPerMail entries unless ClearLayout has set it to
        /// null.
        /// </summary>
        private Vector2F[] _layout = new Vector2F[Constants.MaxItemsPerMail];
        private Vector2F[] _layoutOrigins = new Vector2F[Constants.MaxItemsPerMail];
        private Vector2F[] _layoutSizes = new Vector2F[Constants.MaxItemsPerMail];
        /// <summary>
        /// Number of slots usable in all three arrays: the smallest of the three list lengths last
        /// bound.
        /// </summary>
        private int _layoutCount;
        /// <summary>
        /// Slot index under the mouse, or -1 for none.
        /// </summary>
        private int _hovering = -1;
        /// <summary>
        /// The absolute mail index is _offset + _selectedMail, where _offset is the first mail on
        /// the shown page.
        /// </summary>
        private int _offset;
        private int _selectedMail;
        /// <summary>
        /// Total mail count last given to UpdateMail; ChangeOffset uses it to bound paging.
        /// </summary>
        private int _totalMail;

        private readonly Item _displayedItem = Item.NullItem;
        /// <summary>
        /// Set by NotifyViewPortResized and cleared by Update once it has asked the page to rebind.
        /// </summary>
        private bool _viewPortResizedNotification;


        public MailboxController()
        {
            this.Bind();
            this.SelectedSlotIndex = -1;
        }

        public bool IsOpen()
        {
            return this._open;
        }

        public bool CaptureInput()
        {
            return this._open || this._active;
        }

        public bool PauseGame()
        {
            return this._open || this._active;
        }

        public bool IsVisible()
        {
            return this._open && this._active;
        }

        private void Bind()
        {
            var renderer = ClientContext.WebOverlayRenderer;

            renderer.Bind("onShowMailbox", this.OnShow);
            renderer.Bind("onHideMailbox", this.OnHide);
            renderer.Bind("hideAll_Mailbox", HideAll);
            renderer.Bind("mailBindSlots", BindSlots);
            renderer.Bind("markMailRead", MarkMailRead);
            renderer.Bind("selectMail", SelectMail);
            renderer.Bind("claimMailItems", ClaimMailItems);
            renderer.Bind("claimMailPetals", ClaimMailPetals);
            renderer.Bind("deleteMailItem", DeleteMailItem);
            renderer.Bind("changeMailOffset", ChangeOffset);
        }

        private void HideAll(string obj)
        {
            Hide();
        }

        public void Show()
        {
            if (this._open)
            {
                return;
            }

            this._open = true;
            // Every open starts on the first page with its first mail selected, before mail for
            // offset 0 is requested.
            _offset = 0;
            _selectedMail = 0;
            ClientContext.PlayerFacade.RequestMail(_offset);

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("openMailbox", null, null, null, null, null, null);
        }

        public void UpdateMail(MailItem[] mail, string playerName, int totalMail)
        {
            _totalMail = totalMail;
            var blob = BlobAllocator.Blob(true);

            for (var i = 0; i < mail.Length; i++)
            {
                var mailItem = mail[i];
                // Null entries are skipped, so each mail keeps its array index as its key, and
                // skipped indexes are absent under "mail".
                if (mailItem == MailItem.NullMail)
                {
                    continue;
                }
                var mailblob = blob.FetchBlob("mail").FetchBlob(IntegerStrings.ToString(i));
                mailItem.Display(mailblob);
            }

            blob.SetString("playerName", playerName);
            // The selection sent is the position within the page, not the absolute index.
            blob.SetLong("selected", _selectedMail);
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("updateMailbox", blob.ToString());

            Blob.Deallocate(ref blob);
        }

        public void Update()
        {
            if(!this._open || !this._active) {
                return;
            }

            var renderer = ClientContext.WebOverlayRenderer;
            // A resize is handled once, on the first Update while the page is open and confirmed;
            // until then the flag stays set.
            if (_viewPortResizedNotification)
            {
                _viewPortResizedNotification = false;
                renderer.Call("rebindMailbox");
            }
            MouseHoverCheck();
        }

        private void OnShow(string arg)
        {
            this._active = true;
        }

        public void Hide()
        {
            if(!this._open) {
                return;
            }

            this._open = false;

            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closeMailbox", null, null, null, null, null, null);

        }

        private void OnHide(string arg)
        {
            if(!this._active) {
                return;
            }

            this._open = false;
            this._active = false;

            var renderer = ClientContext.WebOverlayRenderer;
            // The facade's mailbox state is reset only after the page has confirmed closing.
            ClientContext.PlayerFacade.ResetMailbox();
        }

        public void Refresh()
        {
            var restore = this._open;
            this.Reset();
            if (restore)
            {
                this.Show();
            }
        }

        public void Reset()
        {
            // The facade is reset only if the page had confirmed showing, so a Reset between Show
            // and that confirmation leaves it alone.
            if (_active)
            {
                ClientContext.PlayerFacade.ResetMailbox();
            }

            this._open = false;
            this._active = false;
        }

        /// <summary>
        /// False after ClearLayout, until BindSlots allocates the arrays again.
        /// </summary>
        public bool IsLayoutActive()
        {
            if (this._layout != null)
            {
                return this._layout.Length != 0;
            }
            return false;
        }

        public bool IsHovering()
        {
            return this._hovering != -1;
        }
        public int HoverSource()
        {
            return this._hovering;
        }

        public int GetSelectedMail()
        {
            return _selectedMail;
        }

        public Vector2F GetSlotPosition(int i)
        {
            return _layout[i];
        }

        public Vector2F GetSlotSize(int i)
        {
            return _layoutSizes[i];
        }

        /// <summary>
        /// Checks only against the array length, not against _layoutCount.
        /// </summary>
        public bool IsVisibleSlot(int i)
        {
            if(_layout == null || i >= _layout.Length) return false;

            return true;
        }

        /// <summary>
        /// Copies each list element into the array slot with the same index, so each list may hold
        /// at most Constants.MaxItemsPerMail entries. Arrays that ClearLayout set to null are
        /// recreated first.
        /// </summary>
        public void BindSlots(string arg)
        {
            var blob = BlobAllocator.Blob(true);
            blob.ReadJson(arg);
            var layout = blob.FetchList("layout");

            if (_layout == null || _layoutOrigins == null || _layoutSizes == null)
            {
                _layout = new Vector2F[Constants.MaxItemsPerMail];
                _layoutOrigins = new Vector2F[Constants.MaxItemsPerMail];
                _layoutSizes = new Vector2F[Constants.MaxItemsPerMail];
            }

            for (var i = 0; i < layout.Count; i++)
            {
                var lay = layout[i].Blob();
                _layout[i] = new Vector2F(lay.GetLong("left"), lay.GetLong("top"));
            }

            var layoutOrigins = blob.FetchList("layoutOrigins");

            for (var i = 0; i < layoutOrigins.Count; i++)
            {
                var lay = layoutOrigins[i].Blob();
                _layoutOrigins[i] = new Vector2F(lay.GetLong("left"), lay.GetLong("top"));
            }

            var layoutSizes = blob.FetchList("layoutSizes");

            for (var i = 0; i < layoutSizes.Count; i++)
            {
                var lay = layoutSizes[i].Blob();
                _layoutSizes[i] = new Vector2F(lay.GetLong("width"), lay.GetLong("height"));
            }

            // Only slots present in all three lists count: 4 positions, 4 origins and 3 sizes give
            // a _layoutCount of 3.
            _layoutCount = System.Math.Min(layout.Count, System.Math.Min(layoutOrigins.Count, layoutSizes.Count));


            Blob.Deallocate(ref blob);
        }

        public void ClearLayout()
        {
            _layout = null;
            _layoutOrigins = null;
            _layoutSizes = null;
        }

        public void MouseHoverCheck()
        {
            // While the page is not visible or the layout is cleared, _hovering keeps its previous
            // value.
            if (IsVisible() && _layoutSizes != null)
            {
                var mouse = ClientContext.InputSource.GetMouseState();
                // Also bounded by the array length, so the loop stays inside the arrays.
                var layoutCount = System.Math.Min(_layoutCount, _layoutSizes.Length);
                for (var i = 0; i < layoutCount; i++)
                {
                    // Page coordinates are scaled by Constants.UIZoomFactor. The left and top
                    // edges come from _layout, and the right and bottom edges from _layoutOrigins.
                    // The box reaches half the width to each side, two thirds of the height above
                    // and a quarter below. For example, with a zoom of 1, position and origin
                    // (100, 200) and size (40, 30), the mouse hits when X is 80 to 120 and Y is
                    // 180 to 207.5.
                    if (mouse.X >= _layout[i].X * Constants.UIZoomFactor - (_layoutSizes[i].X * Constants.UIZoomFactor / 2f) && mouse.X <= _layoutOrigins[i].X * Constants.UIZoomFactor + (_layoutSizes[i].X * Constants.UIZoomFactor / 2f) &&
                        mouse.Y >= _layout[i].Y * Constants.UIZoomFactor - (_layoutSizes[i].Y * Constants.UIZoomFactor / 1.5f) && mouse.Y <= _layoutOrigins[i].Y * Constants.UIZoomFactor + (_layoutSizes[i].Y * Constants.UIZoomFactor / 4f))
                    {
                        // The first slot that contains the mouse wins.
                        this._hovering = i;
                        return;
                    }
                }

                this._hovering = -1;
            }
        }

        private void MarkMailRead(string arg)
        {
            // int.Parse throws on a non-numeric argument. The parsed value becomes the selection
            // before the facade is told which mail was read.
            _selectedMail = int.Parse(arg);
            ClientContext.PlayerFacade.MarkMailRead(_selectedMail, _offset);
        }

        private void ClaimMailItems(string arg)
        {
            ClientContext.PlayerFacade.ClaimMailItems(_selectedMail, _offset);
        }

        private void ClaimMailPetals(string arg) {
            ClientContext.PlayerFacade.ClaimMailPetals(_selectedMail, _offset);
        }

        private void DeleteMailItem(string arg)
        {
            var renderer = ClientContext.WebOverlayRenderer;
            // The reported count minus one is taken as the mail count after this deletion.
            var totalMail = (int) ClientContext.PlayerFacade.MailCount() - 1;

            ClientContext.PlayerFacade.DeleteMailItem(_selectedMail, _offset);

            // If the selection points past the last remaining mail, it moves to the last one. For
            // example, offset 10 and count 11 give totalMail 10, so selection 0 becomes 10 - 10 -
            // 1 = -1.
            if (!(_selectedMail + _offset < totalMail))
            {
                this._selectedMail = totalMail - _offset - 1;
            }
            // A negative selection means the current page has no mail left. The view steps back a
            // page and carries the selection there, so with Constants.MailsPerPage of 10 the
            // example ends at offset 0 and selection 9. On the first page the selection is set to
            // 0.
            if (_selectedMail < 0)
            {
                if (_offset > 0)
                {
                    _offset -= Constants.MailsPerPage;
                    _selectedMail += Constants.MailsPerPage;
                }
                else
                {
                    _selectedMail = 0;
                }
            }

            ClientContext.PlayerFacade.RequestMail(_offset);

            // The count is read again after the delete and the refetch; the page reopens only
            // while more than one mail is reported.
            if(ClientContext.PlayerFacade.MailCount() > 1L)
                renderer.Call("reopenMailbox");
            else
                renderer.Call("closeMailbox");
        }

        private void SelectMail(string arg)
        {
            // Only records the selection; nothing is sent to the facade.
            _selectedMail = int.Parse(arg);
        }

        public bool DisplayingInfoOn(Item item)
        {
            return this._displayedItem.Same(item);
        }

        public ItemStack GetItem(EntityInventory inventory, int index)
        {
            return inventory.GetItemStack(index);
        }

        public void NotifyViewPortResized()
        {
            _viewPortResizedNotification = true;
        }

        private void ChangeOffset(string arg)
        {
            // "older" moves one page forward, but only when that page starts below _totalMail.
            // With 25 mails and 10 per page, offset 20 stays at 20.
            if(arg == "older")
            {
                var newOffset = _offset + Constants.MailsPerPage;
                if(newOffset < _totalMail)
                {
                    _offset = newOffset;
                    ClientContext.PlayerFacade.RequestMail(_offset);
                    // Pulls the selection back to the last mail on the new page. Moving from
                    // offset 10 with selection 7 to offset 20 of 25 gives 25 - 20 - 1 = 4.
                    if (!(_selectedMail + _offset < _totalMail))
                    {
                        _selectedMail = _totalMail - _offset - 1;
                    }
                }
            }
            else
            {
                // Any other argument moves one page back, refused when it would go below 0; the
                // selection is left unchanged.
                var newOffset = _offset - Constants.MailsPerPage;
                if(newOffset >= 0)
                {
                    _offset = newOffset;
                    ClientContext.PlayerFacade.RequestMail(_offset);
                }
            }
        }
    }
}
