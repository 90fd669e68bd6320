/*
 * Keeps one persistent inbox per player uid in a blob store file in the local content directory,
 * and routes every mail operation to the right inbox. The constructor loads the inbox set, or
 * builds it on the first run, then gives each inbox any development or post-dated mails it should
 * have. Mutating calls write back only inboxes that report NeedsStore and then flush the store.
 * Calls that change counts notify the player if they are currently in the world. Most per-player
 * calls throw for a uid without an inbox, while SendMail creates one.
 */
using System.IO;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Player;
using Dornenor.Logic;
using Dornenor.Mail.MailComponents;

namespace Dornenor.Mail
{
    public sealed class MailManager
    {
        /// <summary>
        /// Binding to the mail storage file; its root holds a mail blob with a setup flag and an
        /// inboxes blob keyed by uid.
        /// </summary>
        private readonly BlobBinding _mailStorage;
        /// <summary>
        /// Every known inbox by uid; entries are added here but never removed.
        /// </summary>
        private readonly Dictionary<string, PlayerMailInbox> _inboxes;
        /// <summary>
        /// Uid to display name for players whose name is known; GetAllMailPlayers returns this
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<string, string> _allMailPlayers;

        public MailManager(EntityUniverseFacade facade)
        {
            var path = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory,
                "mailStorage.bsdb"));
            _mailStorage = ServerContext.BlobStorage.Fetch("mailStorage", path);
            _inboxes = new Dictionary<string, PlayerMailInbox>();
            _allMailPlayers = new Dictionary<string, string>();

            var box = _mailStorage.Get().FetchBlob("mail");
            var inboxes = box.FetchBlob("inboxes");
            // The setup flag is false only until the first construction completes. That first run
            // creates an inbox for every player save file found in the directory.
            if (!box.GetBool("setup", false))
            {
                var playerList = new Lyst<Entity>();
                facade.GetPlayers(playerList);
                var playerUids = new Dictionary<string, string>();
                // Only players in the world right now have their names collected, so inboxes for
                // offline players start without a name.
                foreach (var player in playerList)
                {
                    var uid = player.PlayerEntityLogic.Uid();
                    var username = player.PlayerEntityLogic.DisplayName();
                    playerUids.Add(uid, username);
                }

                foreach (var playerFile in PathFacade.DirectoryGetFiles(
                    GameContext.ContentLoader.LocalContentDirectory, "player-*.sdbk", SearchOption.TopDirectoryOnly))
                {
                    // Takes the uid between the first dash and .sdbk. For player-abc.sdbk the dash
                    // is at 6, so the start is 7; .sdbk starts at 10, so the length is 3, giving
                    // abc.
                    var uid = PathFacade.GetFileName(playerFile);
                    var beginUidIndex = uid.IndexOf("-", System.StringComparison.Ordinal) + 1;
                    uid = uid.Substring(beginUidIndex, uid.IndexOf(".sdbk", System.StringComparison.Ordinal) - beginUidIndex);
                    _inboxes.Add(uid, new PlayerMailInbox(uid, inboxes.FetchBlob(uid), facade));
                    if (playerUids.ContainsKey(uid)) _allMailPlayers.Add(uid, playerUids[uid]);
                }
                // Set before the flush below, so later starts load inboxes from the store instead
                // of rescanning files.
                box.SetBool("setup", true);
                playerUids.Clear();
                playerList.Clear();
            }
            else
            {

                foreach (var pair in box.FetchBlob("inboxes").KeyValueIteratable)
                {
                    var inbox = new PlayerMailInbox(pair.Key, pair.Value.Blob(), facade);
                    _inboxes.Add(pair.Key, inbox);
                    // Only inboxes with a stored name appear in the name list.
                    if (!inbox.Name.IsNullOrEmpty()) _allMailPlayers.Add(pair.Key, inbox.Name);
                }
            }

            // Runs on every start, so new development and post-dated mails reach existing inboxes.
            foreach (var pair in _inboxes) AddDevMails(pair.Value);

            _mailStorage.Flush();
        }

        private void AddDevMails(PlayerMailInbox player)
        {
            var devMails = GameContext.MailDatabase.DevMails;
            var PostDatedMails = GameContext.MailDatabase.PostDatedMails;
            var version = new GameVersion();

            // An inbox whose stored version is the string null gets no development mails; only
            // inboxes with a recorded version are compared.
            if (player.LastSavedWorldVersion != "null")
            {
                string shortVersion = GameVersion.GetShortVersionString(player.LastSavedWorldVersion);
                version.LoadFrom(shortVersion);
                foreach (var mail in devMails)
                {
                    // A development mail is sent when its component's version is newer than the
                    // version the inbox last saw and the inbox does not already hold that code.
                    if (version < mail.Components.Get<DevMailComponent>().GameVersion && !player.HasMailOfCode(mail.Code))
                        player.SendMail(GameContext.MailDatabase.CreateMail(mail.Code));
                }
            }

            var now = System.DateTime.UtcNow;
            foreach (var mail in PostDatedMails)
            {
                var mailComponent = mail.Components.Get<PostDatedMailComponent>();
                // The window is inclusive at both ends. Within it, a mail is sent if the inbox
                // lacks it or reports it valid again for this start date, and the send time is
                // stamped.
                if (now >= mailComponent.StartDate && now <= mailComponent.EndDate)
                {
                    if (!player.HasMailOfCode(mail.Code) || player.IsMailValidAgain(mail.Code, mailComponent.StartDate))
                    {
                        player.SendMail(GameContext.MailDatabase.CreateMail(mail.Code));
                        player.StampDate(mail.Code, System.DateTime.UtcNow);
                    }
                }
            }

            // Recording the current content version makes the next run compare against it, so a
            // development mail only targets inboxes last saved before its version.
            player.SetLastWorldVersion(Properties.ContentRootVersion);
        }

        public void RegisterPlayer(string uid, string username, EntityUniverseFacade facade)
        {
            // Does nothing for a uid that already has an inbox, so repeated registration keeps the
            // existing name and mail.
            if (_inboxes.ContainsKey(uid)) return;
            var player = new PlayerMailInbox(uid, _mailStorage.Get().FetchBlob("mail").FetchBlob("inboxes").FetchBlob(uid), facade);
            // A null or empty username leaves the inbox without a name; only a null one also keeps
            // the uid out of the name list.
            if (!username.IsNullOrEmpty()) player.SetUsername(username);
            _inboxes.Add(uid, player);

            AddDevMails(player);

            if (username != null) _allMailPlayers.Add(uid, username);
            FlushMail();
        }

        public void SendMail(string uid, MailItem mail, EntityUniverseFacade facade, bool keepUnique)
        {
            // An unknown recipient first gets a new, nameless inbox, which also receives its
            // development and post-dated mails before this one.
            if (!_inboxes.TryGetValue(uid, out var player))
            {
                RegisterPlayer(uid, null, facade);
                if (!_inboxes.TryGetValue(uid, out player))
                    throw new System.Exception("Somehow failed to create inbox for player recieving mail.");
            }
            
            SendMailToPlayer(player, mail, facade, keepUnique);
            FlushMail();
        }

        public void SendMailToAll(MailItem mail, EntityUniverseFacade facade, bool keepUnique)
        {
            // Only players who already have an inbox receive the mail; the store is flushed once
            // after all sends.
            foreach (var pair in _inboxes)
                SendMailToPlayer(pair.Value, mail, facade, keepUnique);
            FlushMail();
        }

        private void SendMailToPlayer(PlayerMailInbox inbox, MailItem mailToSend, EntityUniverseFacade facade, bool keepUnique)
        {
            // With keepUnique the inbox may refuse the mail, and then no notification is sent.
            if(keepUnique) 
            {
                if (!inbox.TrySendUniqueMail(mailToSend)) return;
            }
            else
            {
                inbox.SendMail(mailToSend);
            }
            // The owner is told the new total and unread counts only if their entity is currently
            // found in the world.
            if (facade.TryGetEntityByGUID(inbox.User, out var player))
            {
                inbox.CountMail(out var count, out var unread);
                player.PlayerEntityLogic.NotifyMailChanges(count, unread);
            }
        }

        public bool HasMail(string uid, MailItem mail)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to check mail from an unknown player: " + uid);
            return player.HasMail(mail);
        }
        
        public bool HasMailBeenRead(string uid, MailItem mail)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to check mail from an unknown player: " + uid);
            return player.HasMailBeenRead(mail);
        }

        public void DeleteMail(string uid, int mailIndex, int offset, EntityUniverseFacade facade)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to delete mail for unknown player: " + uid);
            // The inbox is flushed before the owner's counts are refreshed.
            player.DeleteMail(mailIndex, offset, facade);
            FlushMail();

            if (facade.TryGetEntityByGUID(uid, out var playerEntity))
            {
                player.CountMail(out var count, out var unread);
                playerEntity.PlayerEntityLogic.NotifyMailChanges(count, unread);
            }
        }

        public void CountMail(string uid, out int count, out int unread)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to get mail count for unknown player: " + uid);
            player.CountMail(out count, out unread);
        }

        public void FetchMail(string uid, MailItem[] mailItems, int offset)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);
            player.FetchMail(mailItems, offset);
        }

        public void MarkMailRead(string uid, int mailIndex, int offset, EntityUniverseFacade facade)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);

            player.MarkMailRead(mailIndex, offset);
            FlushMail();

            if (facade.TryGetEntityByGUID(uid, out var playerEntity))
            {
                player.CountMail(out var count, out var unread);
                playerEntity.PlayerEntityLogic.NotifyMailChanges(count, unread);
            }
        }

        public void ClaimItems(string uid, int mailIndex, int offset, EntityUniverseFacade facade)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);

            // Unlike delete and mark-read, claiming sends no count notification to the player.
            player.ClaimItems(mailIndex, offset, facade);
            FlushMail();
        }

        public void ClaimPetals(string uid, int mailIndex, int offset, EntityUniverseFacade facade)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);

            player.ClaimPetals(mailIndex, offset, facade);
            FlushMail();
        }

        public bool DoesUnclaimedMailContainItem(string uid, Dornenor.Items.Item item)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);

            return player.DoesUnclaimedMailContainItem(item);
        }
        
        public int CountItemsWithCodeInMail(string uid, string code)
        {
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to Fetch mail for unknown player: " + uid);
            
            return player.CountItemsWithCodeInMail(code);
        }

        public void UpdateUsername(string uid, string username)
        {
            // A null name returns before the uid check, so it never throws.
            if (username == null) return;
            if (!_inboxes.TryGetValue(uid, out var player))
                throw new System.Exception("Trying to send mail to unknown player: " + uid);
            
            player.SetUsername(username);
            _allMailPlayers[uid] = username;
            FlushMail();
        }
        
        public Dictionary<string, string> GetAllMailPlayers()
        {
            // Callers receive the live dictionary, so changes on either side are shared.
            return _allMailPlayers;
        }

        private void FlushMail()
        {
            // Only inboxes marked NeedsStore write their blobs; the flush then persists the store.
            foreach (var player in _inboxes)
            {
                if (player.Value.NeedsStore) player.Value.Store();
            }

            _mailStorage.Flush();
        }
    }
}
