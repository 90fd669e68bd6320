/*
 * Mail written by a player rather than loaded from a definition. Sender, subject, body, a petal
 * amount and a deleted flag live in the mail and are saved and restored through the blob, so
 * Definition is never set. Petals can be claimed into the player's money once, and Delete blanks
 * the mail while keeping it in place, marked as deleted.
 */
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Player;

namespace Dornenor.Mail
{
    public class PlayerMailItem : MailItem
    {
        private string _sender;
        private string _subject;
        private string _body;
        private int _petals;
        private bool _deleted;
        public override void Display(Blob blob)
        {
            blob.SetString("sender", _sender);
            blob.SetString("subject", _subject);
            blob.SetBool("read", Read);
            blob.SetString("body", _body);
            blob.SetLong("petals", _petals);
            blob.SetBool("deleted", _deleted);
        }

        public override string Kind()
        {
            return PlayerMailBuilder.KindCode;
        }

        public override bool Same(MailItem other)
        {
            var otherPlr = other as PlayerMailItem;
            if (otherPlr == null) return false;

            // Read and deleted state are ignored, so a read copy still matches its unread
            // original.
            return _sender == otherPlr._sender && _subject == otherPlr._subject && _body == otherPlr._body &&
                   _petals == otherPlr._petals;
        }

        public override void Store(Blob blob)
        {
            // An empty code routes CreateMail through the kind instead of a definition lookup.
            blob.SetString("code", "");
            blob.SetString("kind", Kind());
            blob.SetBool("read", Read);
            blob.SetString("sender", _sender);
            blob.SetString("subject", _subject);
            blob.SetString("body", _body);
            blob.SetLong("petals", _petals);
            blob.SetBool("deleted", _deleted);
        }

        public override void Restore(MailDefinition config, Blob blob)
        {
            _sender = blob.GetString("sender");
            _subject = blob.GetString("subject");
            _body = blob.GetString("body");
            _petals = (int)blob.GetLong("petals", 0);
            _deleted = blob.GetBool("deleted", false);
            Read = blob.GetBool("read", false);
        }

        public bool ClaimPetals(PlayerEntityLogic player)
        {
            // Returns false and changes nothing when no petals are left, so a second claim gives
            // nothing.
            if (_petals <= 0)
            {
                return false;
            }

            player.Inventory().AdjustMoney(_petals, false);
            _petals = 0;
            return true;
        }

        /// <summary>
        /// The body is kept while sender, subject and petals are cleared, so a deleted mail no
        /// longer pays out petals.
        /// </summary>
        public void Delete()
        {
            _sender = "";
            _subject = "";
            _petals = 0;
            _deleted = true;
        }

        public bool Deleted()
        {
            return _deleted;
        }
    }
}
