using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Data;
using Dornenor.Rendering;

namespace Dornenor.Client {
    /// <summary>
    /// The mail counter page, where the player writes a letter to another player and may attach
    /// petals. The server opens it with the player's petals and, when the player posted a held
    /// letter, that letter ("containsMail", "mail"); the written letter goes back as a writeMail
    /// command. _open means this side asked for the page, _active that the page confirmed it.
    /// </summary>
    public class MailCounterController {
        private bool _open;
        private bool _active;
        private bool _textFilterSelected;

        /// <summary>
        /// The blob the counter was opened with, owned here; null while closed.
        /// </summary>
        private Blob _data;

        /// <summary>
        /// True while a letter the server took from the player's hands is held by the counter and
        /// has not been sent on. Closing the counter then posts it back unchanged, so it is not
        /// lost.
        /// </summary>
        private bool _holdsMail;

        /// <summary>
        /// Every player known to the mail directory, by uid, sorted by name; online or not.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _players = new List<KeyValuePair<string, string>>();

        public MailCounterController() {
            this.Bind();
        }

        private void Bind() {
            var renderer = ClientContext.WebOverlayRenderer;
            renderer.Bind("onShowMailCounter", this.OnShow);
            renderer.Bind("onHideMailCounter", this.OnHide);
            renderer.Bind("mailCounterSend", this.OnSend);
            renderer.Bind("setMailCounterTextFilterSelected", this.SetTextFilterSelected);
        }

        private void SetTextFilterSelected(string args) {
            // Set by the page when one of its text boxes gains or loses focus.
            _textFilterSelected = bool.Parse(args);
        }

        public bool IsTextFilterFocused() {
            return _textFilterSelected;
        }

        public bool IsOpen() {
            return this._open;
        }

        public bool CaptureInput() {
            return this._open || this._active;
        }

        public void Show(Blob data) {
            if (this._open) {
                return;
            }

            this._open = true;
            if (this._data != null) {
                Blob.Deallocate(ref this._data);
            }
            this._data = data.Clone();
            this._holdsMail = this._data.GetBool("containsMail", false) && this._data.Contains("mail");

            ClientContext.WebOverlayRenderer.Call("openMailCounter", this.PageData());
        }

        /// <summary>
        /// The opening data with the player directory added, for the recipient list.
        /// </summary>
        private string PageData() {
            var blob = this._data.Clone();
            this.WritePlayers(blob.FetchBlob("players"));
            var text = blob.ToString();
            Blob.Deallocate(ref blob);
            return text;
        }

        private void WritePlayers(Blob players) {
            var count = 0;
            foreach (var player in this._players) {
                var entry = players.FetchBlob(IntegerStrings.ToString(count));
                entry.SetString("uid", player.Key);
                entry.SetString("name", player.Value);
                count++;
            }
            players.SetLong("count", count);
        }

        private void OnShow(string arg) {
            this._active = true;
        }

        public void Hide() {
            if (!this._open) {
                return;
            }

            this._open = false;
            this.ReturnHeldMail();
            ClientContext.WebOverlayRenderer.Call("closeMailCounter");
        }

        private void OnHide(string arg) {
            if (!this._active) {
                return;
            }

            this._open = false;
            this._active = false;
            this._textFilterSelected = false;
            this.ReturnHeldMail();
        }

        /// <summary>
        /// The page's letter: uid of the recipient, subject, body and the petals attached. Petals
        /// beyond what the player holds (plus those of a held letter, which come back to them) are
        /// refused, as is an unknown recipient.
        /// </summary>
        private void OnSend(string args) {
            if (this._data == null) {
                return;
            }

            var letter = BlobAllocator.Blob(true);
            letter.ReadJson(args);

            var uid = letter.GetString("uid", "");
            var petals = Math.Max(0, letter.GetLong("petals", 0));
            var backupPetals = this._holdsMail ? this._data.GetBlob("mail").GetLong("petals", 0) : 0;
            var available = this._data.GetLong("playerPetals", 0) + backupPetals;
            if (!this.IsKnownPlayer(uid) || petals > available) {
                Logger.WriteLine("Mail counter: letter refused (recipient " + uid + ", petals " + petals + " of " + available + ")");
                Blob.Deallocate(ref letter);
                return;
            }

            var command = BlobAllocator.Blob(true);
            command.SetString("action", "writeMail");
            command.SetString("uid", uid);
            command.SetString("subject", letter.GetString("subject", ""));
            command.SetString("body", letter.GetString("body", ""));
            command.SetLong("petals", petals);
            if (this._holdsMail) {
                // The held letter is replaced by this one; its petals are refunded against the new
                // ones on the server.
                command.SetLong("backupPetals", backupPetals);
                this._holdsMail = false;
            }
            ClientContext.OverlayController.AddCommand(command);
            Blob.Deallocate(ref letter);

            this.Hide();
        }

        private bool IsKnownPlayer(string uid) {
            if (uid.IsNullOrEmpty()) {
                return false;
            }
            foreach (var player in this._players) {
                if (player.Key == uid) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives a held letter back to the player as it was: same recipient, text and petals,
        /// with those petals counted as already paid.
        /// </summary>
        private void ReturnHeldMail() {
            if (!this._holdsMail || this._data == null) {
                return;
            }
            this._holdsMail = false;

            var mail = this._data.GetBlob("mail");
            var command = mail.Clone();
            command.SetString("action", "writeMail");
            command.SetLong("petals", mail.GetLong("petals", 0));
            command.SetLong("backupPetals", mail.GetLong("petals", 0));
            ClientContext.OverlayController.AddCommand(command);
        }

        /// <summary>
        /// The server's mail directory: "mailPlayers", a list of uid and name.
        /// </summary>
        public void UpdatePlayers(DataPacket packet) {
            this._players.Clear();
            foreach (var entry in packet.Blob.GetList("mailPlayers")) {
                var player = entry.Blob();
                this._players.Add(new KeyValuePair<string, string>(player.GetString("uid"), player.GetString("name")));
            }
            this._players.Sort((a, b) => System.Globalization.CultureInfo.InvariantCulture.CompareInfo.Compare(a.Value, b.Value));

            if (this._open) {
                var blob = BlobAllocator.Blob(true);
                this.WritePlayers(blob);
                ClientContext.WebOverlayRenderer.Call("mailCounterUpdatePlayers", blob.ToString());
                Blob.Deallocate(ref blob);
            }
        }

        /// <summary>
        /// After the page reloads the counter is opened again with the same data.
        /// </summary>
        public void Refresh() {
            var open = this._open;
            var data = this._data;
            var holdsMail = this._holdsMail;
            this._open = false;
            this._active = false;
            this._textFilterSelected = false;
            if (open && data != null) {
                this._data = null;
                this.Show(data);
                this._holdsMail = holdsMail;
                Blob.Deallocate(ref data);
            }
        }

        /// <summary>
        /// Drops all state; the session is ending, so nothing is sent.
        /// </summary>
        public void Reset() {
            this._open = false;
            this._active = false;
            this._textFilterSelected = false;
            this._holdsMail = false;
            if (this._data != null) {
                Blob.Deallocate(ref this._data);
            }
        }
    }
}
