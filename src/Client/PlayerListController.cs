/*
 * Tracks whether the overlay's player list is open, and pushes the server name and sorted player
 * entries to it, skipping the send when nothing compared has changed. _open follows local Show and
 * Hide calls, while _active follows the overlay's own show and hide callbacks. Input capture and
 * pausing hold while either flag is set. Reset clears both flags, the cached name and both lists,
 * so the next name and player updates are always resent.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Rendering;

namespace Dornenor.Client
{
    public class PlayerListController
    {
        private bool _open;
        private bool _active;
        private string _currentName;
        /// <summary>
        /// Scratch buffer for incoming entries. When the list changed, it is swapped with
        /// _playerList, so the same two lists are reused.
        /// </summary>
        private Lyst<PlayerListEntry> _updateList = new Lyst<PlayerListEntry>();
        private Lyst<PlayerListEntry> _playerList = new Lyst<PlayerListEntry>();

        public PlayerListController()
        {
            this.Bind();
        }

        private void Bind()
        {
            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onHidePlayerList", this.OnHide);
            renderer.Bind("onShowPlayerList", this.OnShow);
            renderer.Bind("hideAll_PlayerList", this.HideAll);
        }

        private void HideAll(string obj)
        {
            this.Hide();
        }

        private void OnShow(string arg)
        {
            this._active = true;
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

        public void Show()
        {
            // Opening is ignored while the list is already open by either path. The admin flag
            // goes to the overlay as the bool's text.
            if (this._open || this._active)
                return;

            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            this._open = true;
            renderer.Call("openPlayerList", ClientContext.PlayerFacade.PlayerIsAdmin().ToString());
        }

        public void Hide()
        {
            // Only closes a list that Show opened; a list the overlay activated is cleared through
            // OnHide.
            if (!this._open)
                return;

            this._open = false;

            WebOverlayRenderer renderer = ClientContext.WebOverlayRenderer;
            renderer.Call("closePlayerList", "");
        }

        private void OnHide(string arg)
        {
            // Ignores hide callbacks unless the overlay had reported the list shown; otherwise it
            // clears both flags.
            if (!this._active)
                return;

            this._open = false;
            this._active = false;
        }

        public void Refresh()
        {
            // The open state is captured before Reset clears it, so the list is reopened and the
            // overlay receives it again.
            bool open = this._open;
            this.Reset();
            if (open)
                this.Show();
        }

        public void Reset()
        {
            this._open = false;
            this._active = false;
            this._currentName = null;
            this._playerList.Clear();
            this._updateList.Clear();
        }

        public void UpdateServerName(string serverName)
        {
            // Unchanged names are not resent. Reset sets the cache to null, so the next name is
            // sent.
            if (serverName == this._currentName)
                return;
            this._currentName = serverName;
            ClientContext.WebOverlayRenderer.Call("playerListUpdateServer", serverName);
        }

        public void UpdatePlayers(DataPacket packet)
        {
            List<BlobEntry> players = packet.Blob.GetList("players");

            _updateList.Clear();
            foreach (BlobEntry blobEntry in players)
            {
                PlayerListEntry entry = new PlayerListEntry();
                entry.Restore(blobEntry.Blob());
                _updateList.Add(entry);
            }

            // Sorting before comparing means a change in packet order alone does not count as a
            // change.
            _updateList.Sort(new NameSorter());

            // Entries are compared by position on Uid and Nickname only, so a change only in
            // UserName counts as equal.
            bool equal = true;
            if (_updateList.Count != _playerList.Count)
            {
                equal = false;
            }
            else
            {
                for (int i = 0; i < _updateList.Count; i++)
                {
                    if (_updateList[i].Uid != _playerList[i].Uid)
                    {
                        equal = false;
                        break;
                    }

                    if (_updateList[i].Nickname != _playerList[i].Nickname)
                    {
                        equal = false;
                        break;
                    }
                }
            }

            if (equal)
            {
                _updateList.Clear();
                return;
            }

            var temp = _playerList;
            _playerList = _updateList;
            _updateList = temp;
            _updateList.Clear();

            Blob blob = BlobAllocator.Blob(true);
            for (int i = 0; i < _playerList.Count; i++)
            {
                PlayerListEntry entry = _playerList[i];
                // Entries are keyed by their index as text. For example, two players give keys "0"
                // and "1" plus a count of 2.
                Blob entryBlob = blob.FetchBlob(IntegerStrings.ToString(i));
                entryBlob.SetString("name", entry.UserName);
                entryBlob.SetString("entry", entry.DisplayName());
            }
            blob.SetLong("count", _playerList.Count);
            ClientContext.WebOverlayRenderer.Call("playerListUpdatePlayers", blob.ToString());
            Blob.Deallocate(ref blob);
        }

        public Lyst<PlayerListEntry> GetPlayerList()
        {
            return this._playerList;
        }
    }

    class NameSorter : IComparer<PlayerListEntry>
    {
        public int Compare(PlayerListEntry x, PlayerListEntry y)
        {
            // The invariant-culture comparison keeps the order the same whatever the client's
            // locale.
            return System.Globalization.CultureInfo.InvariantCulture.CompareInfo.Compare(x.DisplayName(), y.DisplayName());
        }
    }

    public class PlayerListEntry
    {
        public string UserName;
        public string Nickname;
        public string Uid;

        public void Restore(Blob blob)
        {
            this.UserName = blob.GetString("name");
            this.Nickname = blob.GetString("nickname");
            this.Uid = blob.GetString("uid");
        }

        /// <summary>
        /// For example, Nickname "Ash" with UserName "ash01" gives "Ash (ash01)". An empty or
        /// identical nickname gives the user name alone.
        /// </summary>
        public string DisplayName()
        {
            if (Nickname.IsNullOrEmpty())
                return UserName;
            if (Nickname == UserName)
                return UserName;
            return Nickname + " (" + UserName + ")";
        }
    }
}
