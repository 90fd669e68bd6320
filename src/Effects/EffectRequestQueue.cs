/*
 * Records effect requests for one entity and writes them into blobs for sync and for persistence.
 * Start, Stop, StopAll and Trigger keep maps from effect code to step (active, stopped and
 * one-shot trigger) plus a data blob per code. Each change is stamped with the step set by
 * UpdateTimestep, and these calls throw while that step is null, so UpdateTimestep has to come
 * first. Say and SayTranslation set a speech line and queue a sound trigger. Store writes only
 * after the state stamp has moved, and Restore skips a blob whose stamp it already holds. The
 * persistence variants always write or read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Effects
{
    public sealed class EffectRequestQueue : IDisposable
    {
        /// <summary>
        /// Maps an effect code to the step it was last started. Entries are never removed here; a
        /// stop is recorded in StoppedEffects instead.
        /// </summary>
        internal Dictionary<string, Timestep> ActiveEffects;
        /// <summary>
        /// Stop writes here only when the recorded start is later than the last stop. So a restart
        /// reopens the effect, and a repeated stop keeps the first stop step.
        /// </summary>
        internal Dictionary<string, Timestep> StoppedEffects;
        /// <summary>
        /// Holds one child blob of data per active code. It is allocated together with the two maps
        /// above.
        /// </summary>
        internal Blob ActiveEffectsData;

        /// <summary>
        /// Maps a one-shot code to the step it fired. StopAll resets every value to a fresh
        /// Timestep but keeps the keys.
        /// </summary>
        internal Dictionary<string, Timestep> TriggerEffects;
        internal Blob TriggerEffectsData;

        /// <summary>
        /// The current step from UpdateTimestep. Every change is stamped with it.
        /// </summary>
        private Timestep _step;

        /// <summary>
        /// Step of the latest change. Timestep.Null means the state has never been stored or
        /// restored, and that makes NeedsStorage and Store write.
        /// </summary>
        private Timestep _stateTimestamp = Timestep.Null;
        /// <summary>
        /// Stamp taken at the last Store or Restore. Store compares it with _stateTimestamp to
        /// decide whether to write.
        /// </summary>
        private Timestep _storedStateTimestamp;
        private NotificationParams _sayParams = new NotificationParams(0);

        public EffectRequestQueue()
        {
            this.SayText = "";
        }

        public Timestep SayTimestep { get; private set; }
        public string SayText { get; private set; }
        public bool IsTranslation { get; private set; }
        public bool TypeWriterMode { get; private set; }
        public NotificationParams SayParams => this._sayParams;
        public EntityId DialogueTarget { get; private set; }

        /// <summary>
        /// True when a change has been stamped since the last Store or Restore, or when no stamp
        /// exists yet.
        /// </summary>
        public bool NeedsStorage()
        {
            return this._stateTimestamp != this._storedStateTimestamp || this._stateTimestamp.IsNull();
        }

        /// <summary>
        /// Writes stateTimestamp from the current step, then the active, stopped and trigger maps
        /// with their data, each only when its map has entries. The speech block is skipped only
        /// when no line was ever said and the blob holds no earlier sayTimestep; otherwise it
        /// overwrites the earlier values. Text parameters follow the same rule, and version 1 is
        /// written only with them, which InnerRestore needs before it reads parameters.
        /// </summary>
        private void InnerStore(Blob blob)
        {
            blob.SetTimestep("stateTimestamp", this._step);

            if (this.ActiveEffects != null)
            {
                if (this.ActiveEffects.Count > 0)
                {
                    var activeEffectsData = blob.FetchBlob("active");
                    foreach (var kv in this.ActiveEffects)
                    {
                        activeEffectsData.SetTimestep(kv.Key, kv.Value);
                    }

                    var stoppedData = blob.FetchBlob("stopped");
                    foreach (var kv in this.StoppedEffects)
                    {
                        stoppedData.SetTimestep(kv.Key, kv.Value);
                    }

                    // Copies the data of every active code, including codes that are already
                    // stopped.
                    blob.FetchBlob("activeData").MergeFrom(this.ActiveEffectsData, false);
                }
            }

            if (this.TriggerEffects != null)
            {
                if (this.TriggerEffects.Count > 0)
                {
                    var triggerData = blob.FetchBlob("trigger");
                    foreach (var kv in this.TriggerEffects)
                    {
                        triggerData.SetTimestep(kv.Key, kv.Value);
                    }

                    blob.FetchBlob("triggerData").MergeFrom(this.TriggerEffectsData, false);
                }
            }

            if (this.SayTimestep.Step == 0L && !blob.Contains("sayTimestep")) return;

            blob.SetLong("sayTimestep", this.SayTimestep.Step);
            blob.SetString("sayText", this.SayText);
            blob.SetBool("translation", this.IsTranslation);
            blob.SetBool("typeWriter", this.TypeWriterMode);
            blob.SetLong("dialogueTarget", this.DialogueTarget.Id);

            if (this._sayParams.Count <= 0 && !blob.Contains("textParams")) return;

            var paramsBlob = blob.FetchBlob("textParams");
            this._sayParams.Store(paramsBlob);

            blob.SetLong("version", 1L);
        }

        /// <summary>
        /// Skips the write when nothing changed since the last Store or Restore, unless no stamp
        /// exists yet. Both stamps are set to the current step before writing, so the next Store
        /// writes only after another change moves _stateTimestamp.
        /// </summary>
        public void Store(Blob blob)
        {
            if (this._stateTimestamp == this._storedStateTimestamp && !this._stateTimestamp.IsNull()) return;

            this._stateTimestamp = this._step;
            this._storedStateTimestamp = this._stateTimestamp;
            InnerStore(blob);
        }

        /// <summary>
        /// Writes without any check and leaves both stamps untouched, so the sync path through
        /// Store is not affected.
        /// </summary>
        public void StorePersistenceData(Blob blob)
        {
            InnerStore(blob);
        }

        /// <summary>
        /// Merges the blob into the existing maps: keys are added or overwritten but never removed,
        /// so codes missing from the blob keep their old steps. Each map is allocated the first
        /// time its section appears. Speech fields fall back to defaults when missing. Text
        /// parameters are read only when version is 1; otherwise the previous parameters stay.
        /// </summary>
        private void InnerRestore(Blob blob)
        {
            if (blob.Contains("active"))
            {
                if (this.ActiveEffects == null)
                {
                    this.ActiveEffects = Allocator.TimestepDict.Allocate();
                    this.StoppedEffects = Allocator.TimestepDict.Allocate();
                    this.ActiveEffectsData = BlobAllocator.Blob(true);
                }

                var activeData = blob.FetchBlob("active");
                foreach (var kv in activeData.KeyValueIteratable)
                {
                    this.ActiveEffects[kv.Key] = kv.Value.GetTimestep();
                }

                // Store writes stopped together with active, so both sections arrive together.
                var stoppedData = blob.FetchBlob("stopped");
                foreach (var kv in stoppedData.KeyValueIteratable)
                {
                    this.StoppedEffects[kv.Key] = kv.Value.GetTimestep();
                }

                // With an empty active map, the activeData section is ignored.
                if (this.ActiveEffects.Count > 0)
                {
                    this.ActiveEffectsData.MergeFrom(blob.FetchBlob("activeData"), false);
                }
            }

            if (blob.Contains("trigger"))
            {
                if (this.TriggerEffects == null)
                {
                    this.TriggerEffects = Allocator.TimestepDict.Allocate();
                    this.TriggerEffectsData = BlobAllocator.Blob(true);
                }

                var triggerData = blob.FetchBlob("trigger");
                foreach (var kv in triggerData.KeyValueIteratable)
                {
                    this.TriggerEffects[kv.Key] = kv.Value.GetTimestep();
                }

                if (this.TriggerEffects.Count > 0)
                {
                    this.TriggerEffectsData.MergeFrom(blob.FetchBlob("triggerData"), false);
                }
            }

            // Missing speech keys give an empty line at step zero, with the null entity as
            // dialogue target.
            this.SayTimestep = new Timestep(blob.GetLong("sayTimestep", 0L));
            this.SayText = blob.GetString("sayText", "");
            this.IsTranslation = blob.GetBool("translation", false);
            this.TypeWriterMode = blob.GetBool("typeWriter", false);
            this.DialogueTarget = (EntityId)blob.GetLong("dialogueTarget", EntityId.NullEntityId.Id);

            var version = (int)blob.GetLong("version", 0L);
            if (version != 1) return;

            if (blob.Contains("textParams"))
            {
                this._sayParams.Restore(blob.GetBlob("textParams"));
            }
            else
            {
                this._sayParams.Clear();
            }
        }

        /// <summary>
        /// Resets the current step, then skips a blob whose stateTimestamp equals the one already
        /// held. A null stamp on our side always reads. Both stamps then take the blob's value, so
        /// NeedsStorage stays false after the read unless that value is null.
        /// </summary>
        public void Restore(Blob blob)
        {
            this._step = new Timestep();
            if (blob.GetTimestep("stateTimestamp", Timestep.Null) == this._stateTimestamp && !this._stateTimestamp.IsNull()) return;

            this._stateTimestamp = blob.GetTimestep("stateTimestamp", Timestep.Null);
            this._storedStateTimestamp = this._stateTimestamp;
            InnerRestore(blob);
        }

        /// <summary>
        /// Loads persisted state without comparing stamps, and sets both stamps equal to the reset
        /// step.
        /// </summary>
        public void RestoreFromPersistedData(Blob blob)
        {
            this._step = new Timestep();
            this._stateTimestamp = this._step;
            this._storedStateTimestamp = this._stateTimestamp;
            InnerRestore(blob);
        }

        /// <summary>
        /// Start, Stop, StopAll and Trigger throw while this step is null, so it must be set before
        /// them.
        /// </summary>
        public void UpdateTimestep(Timestep timestep)
        {
            this._step = timestep;
        }

        /// <summary>
        /// Records a one-shot effect at the current step. Given data is merged into the code's data
        /// blob; with no data, any old data for the code is deleted. The trigger is disposed here,
        /// which deallocates its Data blob, so the caller must not use it afterwards.
        /// </summary>
        public void Trigger(EffectTrigger effect)
        {
            if (this._step.IsNull()) throw new Exception();
            if (this.TriggerEffects == null)
            {
                this.TriggerEffects = Allocator.TimestepDict.Allocate();
                this.TriggerEffectsData = BlobAllocator.Blob(true);
            }

            // Triggering the same code again overwrites its step, so only the latest firing is
            // kept.
            this.TriggerEffects[effect.Code] = this._step;
            if (effect.Data != null)
            {
                this.TriggerEffectsData.FetchBlob(effect.Code).MergeFrom(effect.Data, false);
            }
            else
            {
                this.TriggerEffectsData.Delete(effect.Code);
            }

            effect.Dispose();
            this._stateTimestamp = this._step;
        }

        /// <summary>
        /// Works like Trigger, but for sustained effects. A start step later than the recorded stop
        /// makes the effect count as running again in Stop's comparison.
        /// </summary>
        public void Start(EffectTrigger effect)
        {
            if (this._step.IsNull()) throw new Exception();
            if (this.ActiveEffects == null)
            {
                this.ActiveEffects = Allocator.TimestepDict.Allocate();
                this.StoppedEffects = Allocator.TimestepDict.Allocate();
                this.ActiveEffectsData = BlobAllocator.Blob(true);
            }

            this.ActiveEffects[effect.Code] = this._step;
            if (effect.Data != null)
            {
                this.ActiveEffectsData.FetchBlob(effect.Code).MergeFrom(effect.Data, false);
            }
            else
            {
                this.ActiveEffectsData.Delete(effect.Code);
            }

            effect.Dispose();
            this._stateTimestamp = this._step;
        }

        /// <summary>
        /// Ignores codes that were never started. Example: an effect started at 10 and stopped at
        /// 12 keeps 12 when Stop is called again at 15, because 10 is not later than 12. After a
        /// restart at 20, a Stop at 25 records 25. The state stamp moves even when nothing is
        /// recorded.
        /// </summary>
        public void Stop(string effect)
        {
            if (this._step.IsNull()) throw new Exception();
            if (this.ActiveEffects == null) return;
            Timestep activeTimestep;
            if(!this.ActiveEffects.TryGetValue(effect, out activeTimestep)) return;
            Timestep stoppedTimestep;
            if (!this.StoppedEffects.TryGetValue(effect, out stoppedTimestep))
            {
                stoppedTimestep = Timestep.Null;
            }
            if (activeTimestep > stoppedTimestep) this.StoppedEffects[effect] = this._step;
            this._stateTimestamp = this._step;
        }

        /// <summary>
        /// Stops every active effect by the same rule as Stop. Each trigger step is reset to a
        /// fresh Timestep, and the trigger keys are kept.
        /// </summary>
        public void StopAll()
        {
            if (this._step.IsNull()) throw new Exception();

            if (this.ActiveEffects != null)
            {
                if (this.ActiveEffects.Count > 0)
                {
                    foreach (var kv in this.ActiveEffects)
                    {
                        Timestep stoppedTimestep;
                        if (!this.StoppedEffects.TryGetValue(kv.Key, out stoppedTimestep))
                        {
                            stoppedTimestep = Timestep.Null;
                        }

                        if(stoppedTimestep < kv.Value) this.StoppedEffects[kv.Key] = this._step;
                    }
                }
            }

            if (this.TriggerEffects != null)
            {
                if (this.TriggerEffects.Count > 0)
                {
                    // The keys are copied to a list before values are written back into the same
                    // dictionary.
                    foreach (var key in this.TriggerEffects.Keys.ToList())
                    {
                        this.TriggerEffects[key] = new Timestep();
                    }
                }
            }

            this._stateTimestamp = this._step;
        }

        /// <summary>
        /// Accepts at most one line per step: a call at or before the step of the last line is
        /// dropped. For example, a line said at step 40 blocks further lines until the step passes
        /// 40. A plain line clears the parameters, the translation flag and typewriter mode, and
        /// leaves DialogueTarget as it was. Non-empty text also triggers the speech-bubble sound
        /// through Trigger.
        /// </summary>
        public void Say(string text)
        {
            if (this.SayTimestep >= this._step) return;

            this._sayParams = new NotificationParams(0);
            this.IsTranslation = false;
            this.SayText = text;
            this.SayTimestep = this._step;
            this._stateTimestamp = this._step;

            if (!text.IsNullOrEmpty())
            {
                var data = BlobAllocator.Blob(true);
                data.SetString("playCode", "dornenor.sound.npc.SpeechBubble");
                Trigger(new EffectTrigger(PlaySoundEffectBuilder.KindCode(), data));
            }

            this.TypeWriterMode = false;
        }

        /// <summary>
        /// Treats a non-empty code as a translation key. An empty code clears the line, sets
        /// IsTranslation to false and plays no sound. Unlike Say, it also records the dialogue
        /// target and the typewriter flag.
        /// </summary>
        public void SayTranslation(string code, NotificationParams args, bool typeWriter, EntityId dialogueTarget)
        {
            if (this.SayTimestep >= this._step) return;

            this._sayParams = args;
            if (code.IsNullOrEmpty())
            {
                this.IsTranslation = false;
            }
            else
            {
                this.IsTranslation = true;
            }

            this.SayText = code;
            this.SayTimestep = this._step;

            this.DialogueTarget = dialogueTarget;

            this._stateTimestamp = this._step;

            if (!code.IsNullOrEmpty())
            {
                var data = BlobAllocator.Blob(true);
                data.SetString("playCode", "dornenor.sound.npc.SpeechBubble");
                Trigger(new EffectTrigger(PlaySoundEffectBuilder.KindCode(), data));
            }
            this.TypeWriterMode = typeWriter;
        }

        /// <summary>
        /// Returns both data blobs to the pool, then clears and releases all three pooled maps.
        /// </summary>
        public void Dispose()
        {
            if (this.ActiveEffectsData != null)
            {
                Blob.Deallocate(ref this.ActiveEffectsData);
            }

            if (this.TriggerEffectsData != null)
            {
                Blob.Deallocate(ref this.TriggerEffectsData);
            }

            if (this.ActiveEffects != null)
            {
                this.ActiveEffects.Clear();
                Allocator.TimestepDict.Release(ref this.ActiveEffects);
            }

            if (this.StoppedEffects != null)
            {
                this.StoppedEffects.Clear();
                Allocator.TimestepDict.Release(ref this.StoppedEffects);
            }

            if (this.TriggerEffects != null)
            {
                this.TriggerEffects.Clear();
                Allocator.TimestepDict.Release(ref this.TriggerEffects);
            }
        }

        /// <summary>
        /// True when any active or trigger code is recorded, including codes already stopped or
        /// reset by StopAll, since entries are never removed.
        /// </summary>
        public bool HasEffects()
        {
            if (this.ActiveEffects != null)
            {
                if (this.ActiveEffects.Count > 0)
                {
                    return true;
                }
            }

            if (this.TriggerEffects != null)
            {
                if (this.TriggerEffects.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
