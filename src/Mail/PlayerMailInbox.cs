/*
 * Holds one user's mail as MailItem objects loaded from numbered child blobs of a storage blob,
 * with each mail's slot matching its child path. Client actions address mail newest first, mapping
 * a page offset and an index on the page to list position Count - 1 - offset - index. Changes only
 * set NeedsStore, and nothing is written until Store is called. Mails that fail to load stay in
 * their stored blobs and are tracked by slot, so they keep their slot numbers and are moved along
 * when a deletion shifts slots.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Mail {
    public class PlayerMailInbox {
        public readonly string User;
        private readonly List<MailItem> _mailItems = new List<MailItem>();
        public string Name { get; private set; }
        public string LastSavedWorldVersion { get; private set; }
        public bool NeedsStore;
        /// <summary>
        /// Number of slots in use, failed ones included; each new mail takes this value as its
        /// slot.
        /// </summary>
        private int _storedMailCount;
        private Blob _storageBlob;
        private Blob _stampedDates;
        /// <summary>
        /// Slots whose stored mail failed to load; their blobs are never rewritten by Store.
        /// </summary>
        private HashSet<int> _failedToLoadItems = new HashSet<int>();

        public PlayerMailInbox(string user, Blob storageBlob, EntityUniverseFacade facade) {
            User = user;
            _storageBlob = storageBlob;

            Name = _storageBlob.GetString("name", "");
            // When no version was saved, the current world-gen version is used.
            LastSavedWorldVersion = _storageBlob.GetString("lastWorldGenSaved", facade.GetWorldGenInfo().DornenorVersion);

            _stampedDates = _storageBlob.FetchBlob("postDatedStamps");

            _storedMailCount = (int)_storageBlob.GetLong("count", 0);

            // A mail that fails to parse is logged and its slot recorded instead of aborting the
            // whole inbox; under a debugger the exception goes through LogException rather than
            // plain log lines.
            for (var i = 0; i < _storedMailCount; i++) {
                var b = _storageBlob.FetchBlob(IntegerStrings.ToString(i));
                try {
                    var item = GameContext.MailDatabase.CreateMail(b, null);
                    item.MailSlot = i;
                    _mailItems.Add(item);
                } catch (Exception e) {
                    _failedToLoadItems.Add(i);
                    if (!Debug.IsDebuggerAttached) {
                        Logger.WriteLine("Failed to readback email at position: " + i + ". Blob was: " + b);
                        Logger.WriteLine("Exception: " + e);
                    } else {
                        Logger.LogException("Failed to readback email at position: " + i + ". Blob was: " + b, e);
                    }
                }
            }
        }

        /// <summary>
        /// Each loaded mail's child blob is deleted and re-created at its slot path so no stale
        /// fields survive; slots of failed mails are not touched.
        /// </summary>
        public void Store() {
            _storageBlob.SetString("name", Name);
            _storageBlob.SetString("lastWorldGenSaved", LastSavedWorldVersion);
            _storageBlob.SetLong("count", _storedMailCount);

            foreach (var mail in _mailItems) {
                var path = IntegerStrings.ToString(mail.MailSlot);
                _storageBlob.Delete(path);
                var b = _storageBlob.FetchBlob(path);
                mail.Store(b);
            }
        }


        /// <summary>
        /// Skips the send when a mail that Same matches is present, read or not; otherwise it
        /// stores the result of item.Clone in the next slot.
        /// </summary>
        public bool TrySendUniqueMail(MailItem item) {
            foreach (var mail in _mailItems) {
                if (mail.Same(item)) {
                    return false;
                }
            }
            var clone = item.Clone(null);
            clone.MailSlot = _storedMailCount;
            _storedMailCount += 1;
            _mailItems.Add(clone);
            NeedsStore = true;
            return true;
        }

        /// <summary>
        /// Like TrySendUniqueMail without the duplicate check: with 4 slots used the clone gets
        /// slot 4 and the count becomes 5.
        /// </summary>
        public void SendMail(MailItem item) {
            var clone = item.Clone(null);
            clone.MailSlot = _storedMailCount;
            _storedMailCount += 1;
            _mailItems.Add(clone);
            NeedsStore = true;
        }

        /// <summary>
        /// count covers every loaded mail; unread counts those whose Read flag is false.
        /// </summary>
        public void CountMail(out int count, out int unread) {
            count = _mailItems.Count;

            var c = 0;
            foreach (var mail in _mailItems) {
                if (!mail.Read) {
                    ++c;
                }
            }

            unread = c;
        }

        /// <summary>
        /// Fills a page newest first, with offset counting back from the newest mail. With 5 mails
        /// and offset 2 the page gets list entries 2, 1, 0 and the rest NullMail. The array must
        /// hold at least Constants.MailsPerPage entries, and when offset passes the oldest mail
        /// every element becomes NullMail.
        /// </summary>
        public void FetchMail(MailItem[] mailItems, int offset) {
            int mailIndex = _mailItems.Count - 1 - offset;
            if (mailIndex < 0) {
                for (int i = 0; i < mailItems.Length; ++i) {
                    mailItems[i] = MailItem.NullMail;
                }
            } else {
                int mailItemsIndex = 0;
                for (int i = mailIndex; i >= 0 && i > mailIndex - Constants.MailsPerPage; --i) {
                    mailItems[mailItemsIndex++] = _mailItems[i];
                }
                for (; mailItemsIndex < Constants.MailsPerPage; ++mailItemsIndex) {
                    mailItems[mailItemsIndex] = MailItem.NullMail;
                }
            }
        }

        /// <summary>
        /// index is the position on a page from FetchMail; 5 mails, offset 2 and index 1 map to
        /// list entry 1. An out-of-range position throws under a debugger and is only logged
        /// otherwise.
        /// </summary>
        public void MarkMailRead(int index, int offset) {
            int mailIndex = _mailItems.Count - 1 - offset - index;
            if (mailIndex >= 0 && mailIndex < _mailItems.Count) {
                _mailItems[mailIndex].MarkRead();
                NeedsStore = true;
            } else if (Debug.IsDebuggerAttached) {
                throw new Exception("Tried to mark a mail out of bounds as read.");
            } else {
                Logger.WriteLine("Tried to mark a mail out of bounds as read.");
            }
        }

        public void ClaimItems(int index, int offset, EntityUniverseFacade facade) {
            int mailIndex = _mailItems.Count - 1 - offset - index;
            if (mailIndex < 0 || mailIndex >= _mailItems.Count) {
                Logger.WriteLine("Tried to claim items from a mail out of bounds.");
                return;
            }
            // Only ItemMailItem carries claimable items; other mail, or a user with no entity in
            // the universe, is reported as a critical exception and nothing changes.
            var item = _mailItems[mailIndex] as ItemMailItem;
            Entity entity;
            if (item == null) {
                var code = _mailItems[mailIndex].Definition == null ? "player mail" : _mailItems[mailIndex].Definition.Code;
                try {
                    // Throwing and then catching gives the logged exception a stack trace.
                    throw new Exception("Attempting to claim items from a non item mail: " + code + ", mailIndex: " + index + ", offset: " + offset);
                } catch (Exception e) {
                    Logger.LogCriticalException("Attempting to claim items from a non item mail.", e);
                }
            } else if (facade.TryGetEntityByGUID(User, out entity)) {
                // The inbox is marked for storing only when Claim returns true.
                if (item.Claim(entity.PlayerEntityLogic, facade)) {
                    NeedsStore = true;
                }
            } else {
                try {
                    throw new Exception("Attempting to claim items for an item mail, for a player that currently doesn't exist.");
                } catch (Exception e) {
                    Logger.LogCriticalException("Attempting to claim items for an item mail, for a player that currently doesn't exist.", e);
                }
            }
        }

        public bool DoesUnclaimedMailContainItem(Item item) {
            foreach (var m in _mailItems) {
                var mail = m as ItemMailItem;
                if (mail == null) { continue; }
                if (mail.CheckIfUnclaimedItemsContainsItem(item)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Sums stack counts over every item mail's GetItems result, for stacks whose item code
        /// equals code.
        /// </summary>
        public int CountItemsWithCodeInMail(string code) {
            var countOfCode = 0;

            foreach (var m in _mailItems) {
                var mail = m as ItemMailItem;
                if (mail == null) continue;

                var items = mail.GetItems();

                foreach (var item in items) {
                    if (item.Item.GetItemCode() != code) continue;
                    countOfCode += item.Count;
                }
            }

            return countOfCode;
        }

        /// <summary>
        /// Uses the same page addressing as ClaimItems, but petals come only from PlayerMailItem.
        /// </summary>
        public void ClaimPetals(int mailIndex, int offset, EntityUniverseFacade facade) {
            var index = _mailItems.Count - 1 - offset - mailIndex;
            if (index < 0 || index >= _mailItems.Count) {
                Logger.WriteLine("Tried to claim petals from a mail out of bounds.");
                return;
            }
            var item = _mailItems[index] as PlayerMailItem;
            Entity entity;
            if (item == null) {
                try {
                    throw new Exception("Attempting to claim petals from a non player mail: " + mailIndex + ", offset: " + offset);
                } catch (Exception e) {
                    Logger.LogCriticalException("Attempting to claim petals from a non player mail.", e);
                }
            } else if (facade.TryGetEntityByGUID(User, out entity)) {
                if (item.ClaimPetals(entity.PlayerEntityLogic)) {
                    NeedsStore = true;
                }
            } else {
                try {
                    throw new Exception("Attempting to claim items for an item mail, for a player that currently doesn't exist. User:" + User);
                } catch (Exception e) {
                    Logger.LogCriticalException("Attempting to claim items for an item mail, for a player that currently doesn't exist.", e);
                }
            }
        }

        /// <summary>
        /// Only PlayerMailItem can be deleted. Later mails shift down one slot: with slots 0 to 4,
        /// deleting slot 2 moves slots 3 and 4 to 2 and 3 and drops the slot count to 4.
        /// </summary>
        public void DeleteMail(int mailIndex, int offset, EntityUniverseFacade facade) {
            //Filter outside of range
            var finishedMailIndex = _mailItems.Count - 1 - offset - mailIndex;
            if (finishedMailIndex < 0 || finishedMailIndex >= _mailItems.Count) { return; }

            var item = _mailItems[finishedMailIndex] as PlayerMailItem;
            if (item == null) {
                Logger.WriteLine("Tried to delete non-player mail.");
                return;
            }

            _mailItems.RemoveAt(finishedMailIndex);
            _storedMailCount -= 1;

            int oldMailSlot = item.MailSlot;

            // Entries after the removed one sit in higher slots and each drops by one.
            for (int i = finishedMailIndex; i < _mailItems.Count; ++i) {
                _mailItems[i].MailSlot--;
            }

            var newFailedToLoadItems = new HashSet<int>();

            foreach (var v in _failedToLoadItems) {
                if (v <= oldMailSlot) {
                    newFailedToLoadItems.Add(v);
                    continue;
                }
                var newIndex = v - 1;
                // A failed blob above the deleted slot is copied into the next lower path after
                // that path is cleared, since Store never writes failed slots.
                var blob = _storageBlob.FetchBlob(IntegerStrings.ToString(v));
                _storageBlob.Delete(IntegerStrings.ToString(newIndex));
                _storageBlob.FetchBlob(IntegerStrings.ToString(newIndex)).MergeFrom(blob, false);
                newFailedToLoadItems.Add(newIndex);
            }

            _failedToLoadItems = newFailedToLoadItems;
            NeedsStore = true;
        }
        /// <summary>
        /// Returns whether a matching mail exists, read or not.
        /// </summary>
        public bool HasMail(MailItem mail) {
            foreach (var m in _mailItems) {
                if (m.Same(mail)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the Read flag of the first matching mail; false both when it is unread and when no
        /// mail matches.
        /// </summary>
        public bool HasMailBeenRead(MailItem mail) {
            foreach (var m in _mailItems) {
                if (m.Same(mail)) {
                    return m.Read;
                }
            }
            return false;
        }

        public bool HasMailOfCode(string mailCode) {
            foreach (var m in _mailItems) {
                // Mails without a definition never match a code.
                if (m.Definition == null) { continue; }
                if (m.Definition.Code == mailCode) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The time is kept as text under the mail code in the postDatedStamps blob, for
        /// IsMailValidAgain to parse back.
        /// </summary>
        public void StampDate(string mailCode, DateTime time) {
            _stampedDates.SetString(mailCode, time.ToString());
            NeedsStore = true;
        }

        /// <summary>
        /// A code never stamped counts as valid; otherwise it is valid only if its stamp is earlier
        /// than startDate. ToString and Convert.ToDateTime both follow the current culture, so
        /// reading back relies on the culture used when writing.
        /// </summary>
        public bool IsMailValidAgain(string mailCode, DateTime startDate) {
            var stampedTime = _stampedDates.GetString(mailCode, "");

            if (stampedTime.IsNullOrEmpty()) { return true; }

            var stampedDate = Convert.ToDateTime(stampedTime);

            return stampedDate < startDate;
        }

        /// <summary>
        /// Both setters mark the inbox for storing so the change reaches the blob on the next
        /// Store.
        /// </summary>
        public void SetLastWorldVersion(string worldVersionString) {
            LastSavedWorldVersion = worldVersionString;
            NeedsStore = true;
        }

        public void SetUsername(string name) {
            Name = name;
            NeedsStore = true;
        }
    }
}
