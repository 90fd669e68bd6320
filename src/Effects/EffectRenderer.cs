/*
 * Plays the effects one entity has requested through an EffectRequestQueue. RenderUpdate syncs two
 * kinds of effect. Active effects have a start timestep and an optional stop timestep, and each
 * code has an Entry that is started and stopped. Trigger effects are instanced from the effect
 * database each time their timestep moves past the last one seen. Render draws running entries and
 * trigger instances, using the offset stored by the last RenderUpdate, and disposes and removes
 * triggers once they complete. The first update after construction or Dispose skips effects that
 * are already over, and the collections are created lazily when first needed.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Logic;
using Dornenor.Rendering;

namespace Dornenor.Effects
{
    public sealed class EffectRenderer : IDisposable
    {
        /// <summary>
        /// Shared predicate that removes completed triggers from the running set after Render has
        /// disposed them.
        /// </summary>
        private static readonly Func<IEffect, bool> Completed = x => x.Completed();

        private Dictionary<string, Entry> _actives;
        /// <summary>
        /// Last trigger timestep seen per code, so each trigger fires once per new timestep.
        /// </summary>
        private Dictionary<string, Timestep> _triggers;
        private HashSet<IEffect> _runningTriggers;
        /// <summary>
        /// True until the first RenderUpdate finishes; reset by Dispose.
        /// </summary>
        private bool _firstRenderUpdate = true;
        private Vector3D _offset;

        private bool _paused;

        public void Render(Entity entity, EntityPainter painter, Timestep renderTimestep, DeviceContext graphics,
            ref Matrix4F matrix, Vector3D renderOrigin, RenderMode renderMode)
        {
            // Entries that are not running are skipped, but they stay in the map so their timestep
            // is remembered.
            if (_actives != null)
            {
                foreach (var active in _actives)
                {
                    if (active.Value.Running())
                    {
                        active.Value.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, _offset,
                            renderMode);

                    }
                }
            }

            if (_runningTriggers != null)
            {
                var anyCompleted = false;
                foreach (var trigger in _runningTriggers)
                {
                    trigger.Render(entity, painter, renderTimestep, graphics, ref matrix, renderOrigin, _offset, renderMode);

                    // Completion is checked after drawing, so a trigger gets its last frame. It is
                    // disposed here, but removal waits until after the loop because a HashSet
                    // cannot change while it is being enumerated.
                    if (trigger.Completed())
                    {
                        trigger.Dispose();
                        anyCompleted = true;
                    }
                }
                if (anyCompleted)
                {
                    _runningTriggers.RemoveAllRecursive(Completed);
                }
            }
        }

        public void PauseAll()
        {
            // The flag makes repeated pause or resume calls no-ops instead of pausing or resuming
            // effects twice.
            if (!_paused)
            {
                _paused = true;

                if (_actives != null)
                {
                    foreach (var active in _actives)
                    {
                        active.Value.Pause();
                    }
                }

                if (_runningTriggers != null)
                {
                    foreach (var trigger in _runningTriggers)
                    {
                        trigger.Pause();
                    }
                }
            }
        }

        public void ResumeAll()
        {
            if (_paused)
            {
                _paused = false;

                if (_actives != null)
                {
                    foreach (var active in _actives)
                    {
                        active.Value.Resume();
                    }
                }

                if (_runningTriggers != null)
                {
                    foreach (var trigger in _runningTriggers)
                    {
                        trigger.Resume();
                    }
                }
            }
        }

        public void RenderUpdate(Timestep step, EffectRequestQueue erq, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Vector3D offset)
        {
            _offset = offset;

            if (erq.ActiveEffects != null && erq.ActiveEffects.Count > 0)
            {
                if (_actives == null)
                {
                    _actives = new Dictionary<string, Entry>();
                }

                foreach (var kv in erq.ActiveEffects)
                {
                    Entry active;

                    if (!_actives.TryGetValue(kv.Key, out active))
                    {
                        active = new Entry();
                        _actives.Add(kv.Key, active);
                    }
                    Timestep time;
                    // A code with no recorded stop uses Timestep.Null as its stop time.
                    if (!erq.StoppedEffects.TryGetValue(kv.Key, out time))
                    {
                        time = Timestep.Null;
                    }

                    // If the entry's timestep is at or before the recorded stop, the entry is
                    // stopped at that stop time. Otherwise, if the queue holds a newer start than
                    // the entry, the entry is stopped at its own timestep so it can restart below.
                    if (active.Timestep <= time)
                    {
                        active.Stop(time);
                    }
                    else
                    {
                        if (active.Timestep < kv.Value)
                        {
                            active.Stop(active.Timestep);
                        }
                    }

                    // The entry starts only if it is not running and the queue's start is newer
                    // than the entry's timestep, so repeated updates with the same start do not
                    // restart it.
                    if (!active.Running() && active.Timestep < kv.Value)
                    {
                        var data = erq.ActiveEffectsData.FetchBlob(kv.Key);

                        // On the first update, an effect that began before the current step and
                        // was stopped at or after its start is stopped, not played. For example,
                        // start 5, stop 8 and step 20 means the effect is already over and is not
                        // replayed.
                        if (_firstRenderUpdate && time >= kv.Value && kv.Value < step)
                        {
                            active.Stop(time);
                        }
                        else
                        {
                            active.Start(kv.Key, kv.Value, entity, painter, facade, data);
                        }
                    }
                }
            }

            if (erq.TriggerEffects != null && erq.TriggerEffects.Count > 0)
            {
                // Both trigger collections are created together, so Render and Dispose can rely on
                // the running set whenever triggers have been seen.
                if (_triggers == null)
                {
                    _triggers = new Dictionary<string, Timestep>();
                    _runningTriggers = new HashSet<IEffect>();
                }

                foreach (var kv in erq.TriggerEffects)
                {
                    Timestep last;
                    if (!_triggers.TryGetValue(kv.Key, out last))
                    {
                        last = default(Timestep);
                    }
                    // Only a strictly newer timestep fires; repeats or older values for the same
                    // code are ignored. The new timestep is recorded even when the first update
                    // suppresses playback, so that trigger will not fire later.
                    if (last < kv.Value)
                    {
                        _triggers[kv.Key] = kv.Value;

                        // After the first update, every new trigger plays. On the first update,
                        // only triggers within EffectTriggerGrace of the current step play: with
                        // step 100 and a grace of 5, a trigger at 96 plays and one at 90 does not.
                        if (!_firstRenderUpdate || kv.Value >= step - Constants.EffectTriggerGrace)
                        {
                            var data = erq.TriggerEffectsData.FetchBlob(kv.Key);
                            _runningTriggers.Add(GameContext.EffectDatabase.Instance(kv.Key, EffectMode.Trigger,
                                step, entity, painter, facade, data));
                        }
                    }
                }
            }

            // Cleared whether or not the queue held anything, so only the very first call gets the
            // late-join handling.
            _firstRenderUpdate = false;
        }

        /// <summary>
        /// Disposes the running triggers and resets every field to its starting state, so the
        /// renderer can be reused and its next update counts as the first. The collections are
        /// emptied but kept allocated.
        /// </summary>
        public void Dispose()
        {
            if (_runningTriggers != null)
            {
                foreach (var triggers in _runningTriggers)
                {
                    triggers.Dispose();
                }
                _runningTriggers.Clear();
            }
            if (_actives != null)
            {
                _actives.Clear();
            }
            if (_triggers != null)
            {
                _triggers.Clear();
            }
            _offset = Vector3D.Zero;
            _paused = false;
            _firstRenderUpdate = true;
        }
    }
}
