/*
 * Tracks, for each murmur code, which entities have been given which line of a multi-line dialogue
 * and whether each has finished, and keeps all of it in a Blob. MurmurSpecification holds the
 * ordered lines for one code. MurmurCollection loads one MurmurDialogue per key of its blob. Each
 * MurmurDialogue reads and writes a "count" plus a "murmurs" sub-blob of numbered entries.
 * Entities get lines in the order they first ask, so the nth entity to ask gets the nth line.
 * Every collection method that changes state ends with Store, so the blob mirrors memory.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation {
    public class MurmurSpecification {
        public readonly string Code;
        /// <summary>
        /// Ordered lines: index i goes to the i-th entity that asks. Its Count caps how many
        /// entities this murmur accepts.
        /// </summary>
        public List<string> Dialogues;

        public MurmurSpecification(string code) {
            Code = code;
            Dialogues = new List<string>();
        }
    }

    public class MurmurCollection {
        private readonly List<MurmurDialogue> _murmurs;
        private readonly Blob _blob;

        public MurmurCollection(Blob blob) {
            _blob = blob;
            _murmurs = new List<MurmurDialogue>();
            // Each key of the blob is a murmur code, and its value holds that murmur's saved
            // state.
            foreach (var record in _blob.KeyValueIteratable) {
                MurmurSpecification murmurSpec;
                if (!GameContext.DialogueDatabase.TryGetMurmur(record.Key, out murmurSpec)) {
                    // Codes the dialogue database no longer knows are removed from the blob
                    // instead of being loaded.
                    _blob.Delete(record.Key);
                    continue;
                }

                var murmur = new MurmurDialogue(murmurSpec, record.Value.Blob());
                _murmurs.Add(murmur);
            }
        }

        public void Store() {
            foreach (var merchant in _murmurs) {
                merchant.Store();
            }
        }

        /// <summary>
        /// An existing murmur is only restarted when forced and already complete; the old entry and
        /// its sub-blob are replaced by fresh ones, which hold the new count and entries on
        /// Store.
        /// </summary>
        public void AddMurmurDialogue(string code, bool forceStart) {
            // A code already present is left alone unless the call is forced and every line has
            // been handed out and finished. For example, a forced call while one entity is still
            // unfinished returns here.
            if (_blob.Contains(code)) {
                if (!forceStart) {
                    return;
                }
                if (!HasCompletedMurmurDialogue(code)) {
                    return;
                }
            }

            MurmurSpecification murmurSpecification;
            // An unknown code throws before any in-memory or stored state is touched.
            if (!GameContext.DialogueDatabase.TryGetMurmur(code, out murmurSpecification)) {
                throw new System.Exception("Trying to add a murmur to player that doesn't exist: " + code);
            }

            // A forced restart drops the old entry and its stored data, so lookups by code find
            // the fresh one.
            _murmurs.RemoveAll(x => x.GetCode() == code);
            if (_blob.Contains(code)) {
                _blob.Delete(code);
            }
            _murmurs.Add(new MurmurDialogue(murmurSpecification, _blob.FetchBlob(code)));

            // Writes the new dialogue's count so the entry is persisted before any entity asks.
            Store();

            Logger.WriteLine("Registered new Murmur Dialogue: " + code);
        }

        /// <summary>
        /// Marks the entity finished in each dialogue with this code. An unknown code or id changes
        /// nothing, but Store still runs.
        /// </summary>
        public void SetMerchantFinished(string code, EntityId id) {
            foreach (var murmur in _murmurs) {
                if (murmur.GetCode() != code) {
                    continue;
                }
                murmur.SetMerchantComplete(id);
            }

            Store();
        }

        public bool HasMurmurDialogue(string code) {
            var murmurDialogue = _murmurs.FirstOrDefault(x => x.GetCode() == code);
            return murmurDialogue != null;
        }

        /// <summary>
        /// Returns false both for an unknown code and for one still in progress.
        /// </summary>
        public bool HasCompletedMurmurDialogue(string code) {
            var murmurDialogue = _murmurs.FirstOrDefault(x => x.GetCode() == code);
            return murmurDialogue != null && murmurDialogue.IsMurmurComplete();
        }

        /// <summary>
        /// An unknown code is ignored. Otherwise every line is forced to finished, so later
        /// requests get nothing new from it.
        /// </summary>
        public void CompleteMurmurDialogue(string code) {
            var murmurDialogue = _murmurs.FirstOrDefault(x => x.GetCode() == code);
            if (murmurDialogue != null) {
                murmurDialogue.SetMurmurComplete();
            }
            Store();
        }

        /// <summary>
        /// Two passes. The first returns a line already given to this id that it has not finished,
        /// so an entity repeats its line until marked complete. Only then does the second pass
        /// assign a fresh line from the first dialogue, in list order, that has not seen the id and
        /// still has lines left. Returns false with a null dialogue when neither pass finds one.
        /// </summary>
        public bool TryGetMurmurDialogue(EntityId id, out string dialogue) {
            dialogue = null;
            Logger.WriteLine("Searching for new murmur dialogue for: " + id);
            foreach (var murmur in _murmurs) {
                if (murmur.TryGetPreviouseDialogue(id, out dialogue)) {
                    Logger.WriteLine("Loading previouse dialogue: " + dialogue);
                    return true;
                }
            }

            foreach (var murmur in _murmurs) {
                if (!murmur.TryGetNewDialogue(id, out dialogue)) {
                    continue;
                }

                Logger.WriteLine("Setting dialogue to: " + dialogue);
                Store();
                return true;
            }

            Logger.WriteLine("None avaliable.");
            return false;
        }

        /// <summary>
        /// State for one code: the entities in the order they were assigned, where each entity's
        /// list position is its line index.
        /// </summary>
        private class MurmurDialogue {
            private readonly MurmurSpecification _murmurSpec;
            private readonly List<Murmur> _merchants;
            private readonly Blob _blob;

            public MurmurDialogue(MurmurSpecification murmurSpec, Blob blob) {
                _blob = blob;
                _murmurSpec = murmurSpec;
                _merchants = new List<Murmur>();
                var list = _blob.FetchBlob("murmurs");
                // Missing entries read as id -1 and not complete.
                for (var i = 0; i < _blob.GetLong("count", 0L); i++) {
                    var entry = list.FetchBlob(IntegerStrings.ToString(i));
                    _merchants.Add(new Murmur {
                        ID = (EntityId)entry.GetLong("id", -1L),
                        Complete = entry.GetBool("complete", false)
                    });
                }
            }

            public string GetCode() {
                return _murmurSpec.Code;
            }

            public bool TryGetPreviouseDialogue(EntityId requestingId, out string dialogue) {
                dialogue = null;
                var merchant = _merchants.FirstOrDefault(x => x.ID == requestingId);
                if (merchant != null && !merchant.Complete) {
                    // The entity's list position picks its line. For example, the third entity
                    // registered gets Dialogues[2].
                    dialogue = _murmurSpec.Dialogues[_merchants.FindIndex(x => x.ID == requestingId)];
                    return true;
                }
                return false;
            }

            public bool TryGetNewDialogue(EntityId requestingId, out string dialogue) {
                dialogue = null;
                // An entity already registered, finished or not, never gets a second line from
                // this dialogue.
                if (_merchants.Exists(x => x.ID == requestingId)) {
                    return false;
                }

                // All lines handed out. With 3 lines and 3 entities this returns false.
                if (_merchants.Count >= _murmurSpec.Dialogues.Count) {
                    return false;
                }

                // Count before the Add equals the new entity's index.
                dialogue = _murmurSpec.Dialogues[_merchants.Count];
                _merchants.Add(new Murmur { ID = requestingId });
                Store();
                return true;
            }

            public void SetMerchantComplete(EntityId id) {
                var merchant = _merchants.FirstOrDefault(x => x.ID == id);
                if (merchant != null) {
                    merchant.Complete = true;
                }
            }

            /// <summary>
            /// Marks every entity finished and pads with finished placeholder entries until one
            /// exists per line. For example, 3 lines and 1 entity adds 2 placeholders. This makes
            /// IsMurmurComplete true and stops TryGetNewDialogue handing out lines.
            /// </summary>
            public void SetMurmurComplete() {
                foreach (var merchant in _merchants) {
                    merchant.Complete = true;
                }

                while (_merchants.Count < _murmurSpec.Dialogues.Count) {
                    _merchants.Add(new Murmur {Complete = true});
                }

                Store();
            }

            public bool IsMurmurComplete() {
                // Not complete until every line has been assigned.
                if (_merchants.Count < _murmurSpec.Dialogues.Count) {
                    return false;
                }
                foreach (var merchant in _merchants) {
                    if (!merchant.Complete)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Rewrites count and entries 0 to count-1. Higher-numbered entries from earlier writes
            /// are not removed, but the constructor reads only up to count.
            /// </summary>
            public void Store() {
                _blob.SetLong("count", _merchants.Count);
                var list = _blob.FetchBlob("murmurs");
                for (var i = 0; i < _merchants.Count; i++) {
                    var blob = list.FetchBlob(IntegerStrings.ToString(i));
                    blob.SetLong("id", _merchants[i].ID.Id);
                    blob.SetBool("complete", _merchants[i].Complete);
                }
            }

            /// <summary>
            /// One entity's slot. Padding entries keep the default ID.
            /// </summary>
            private class Murmur {
                public EntityId ID;
                public bool Complete;
            }
        }
    }
}
