/*
 * Maps effect codes to effect builders and turns a code into a live effect instance. Initialize
 * clears old state, loads every IEffectBuilder from the Loader and registers it by kind. It then
 * reads all ".effect" assets in parallel on the worker and registers the resulting definitions by
 * code. A definition code may neither repeat nor match a builder kind, so each code resolves one
 * way: to a definition and then its builder, or directly to a builder. Instance falls back to the
 * NoOp builder for unknown codes, while CheckEffect throws for them. A spin lock guards the
 * lookups in Instance and CheckEffect and the clearing in Clear.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Logic;
using Dornenor.Modding;

namespace Dornenor.Effects
{
    public sealed class EffectDatabase : IDisposable
    {
        /// <summary>
        /// Data-defined effects keyed by their code; each definition names the builder that plays
        /// it.
        /// </summary>
        private readonly Dictionary<string, EffectDefinition> _effects = new Dictionary<string, EffectDefinition>();
        /// <summary>
        /// Builders keyed by their kind code. This key space and the effects key space are kept
        /// disjoint by LoadEffects.
        /// </summary>
        private readonly Dictionary<string, IEffectBuilder> _builders = new Dictionary<string, IEffectBuilder>();
        /// <summary>
        /// SpinLock is a mutable struct, so this field must not be readonly; a readonly field would
        /// make Enter and Exit act on copies. The false argument turns off owner tracking.
        /// </summary>
        private SpinLock _lock = new SpinLock(false);

        public void Initialize()
        {
            // Clearing first disposes any builders from an earlier Initialize, so calling it again
            // does not keep stale entries.
            Clear();

            var loadEffectBuilders = Loader.Instance<IEffectBuilder>();
            foreach (var builder in loadEffectBuilders)
            {
                // Each builder is loaded before its kind is read. A duplicate kind aborts
                // initialization and names the type of the second builder.
                builder.Load();
                var code = builder.Kind();
                if (_builders.ContainsKey(code))
                {
                    throw new Exception("Duplicate effect kindcode: ".Concat(code, " second instance from type: ", builder.GetType().ToString()));
                }
                _builders.Add(code, builder);
            }

            // Definitions are loaded after all builders, so the builder collision check in
            // LoadEffects sees every kind.
            LoadEffects();
        }

        public void Validate()
        {
            foreach (var kv in _effects)
            {
                kv.Value.Validate();
            }
        }

        public bool TryGetEffectDefinition(string code, out EffectDefinition effect)
        {
            return _effects.TryGetValue(code, out effect);
        }

        /// <summary>
        /// All asset reads are scheduled first and collected afterwards. Calling this again without
        /// Clear throws, because every code is already registered.
        /// </summary>
        public void LoadEffects()
        {
            var files = GameContext.AssetBundleManager.FindByExtension(".effect");
            var futures = new List<Future<EffectDefinition>>();

            foreach (var file in files)
            {
                var fileCapture = file;

                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var definition = new EffectDefinition(blob);
                        // The blob is freed as soon as the definition is built, so
                        // EffectDefinition must copy what it needs during construction.
                        Blob.Deallocate(ref blob);

                        return definition;
                    }
                    catch (Exception e)
                    {
                        // Wraps any read or parse failure with the file name.
                        throw new ContentBuildException("Exception while reading effect: ", fileCapture, e);
                    }
                }));
            }

            foreach (var future in futures)
            {
                // Results are collected in the order the files were found, which keeps
                // registration and duplicate detection in a fixed order.
                GameContext.Worker.PumpWhileWaiting(future);
                var definition = future.Result();
                var code = definition.Code;

                if (_effects.ContainsKey(code))
                {
                    throw new Exception("An effect with code: '" + code + "' has already been registered");
                }

                if (_builders.ContainsKey(code))
                {
                    throw new Exception("An effect with code: '" + code + "' collides with an effectbuilder with the some code");
                }

                _effects.Add(code, definition);
            }

        }

        /// <summary>
        /// If the code is a definition, its Builder field picks the builder and the definition is
        /// passed along; otherwise the code must itself be a builder kind, and the definition stays
        /// null. An unresolved code is logged and falls back to "dornenor.effect.NoOp", which must
        /// be registered or the indexer throws. The builder's Instance runs after the lock is
        /// released.
        /// </summary>
        public IEffect Instance(string effectCode, EffectMode mode, Timestep step, Entity entity, EntityPainter painter, EntityUniverseFacade facade, Blob data)
        {
            IEffectBuilder effectBuilder;
            EffectDefinition effect = null;

            var lockTaken = false;
            _lock.Enter(ref lockTaken);
            try
            {
                var builderCode = effectCode;

                if (_effects.TryGetValue(effectCode, out effect))
                {
                    builderCode = effect.Builder;
                }
                if (!_builders.TryGetValue(builderCode, out effectBuilder))
                {
                    // The message tells apart a definition that names a missing builder from a
                    // code that matches nothing.
                    if (builderCode != effectCode)
                    {
                        Logger.WriteLine("Unknown effect builder: " + builderCode);
                    }
                    else
                    {
                        Logger.WriteLine("Unknown effect: " + effectCode);
                    }
                    effectBuilder = _builders["dornenor.effect.NoOp"];
                }
            }
            finally
            {
                _lock.Exit();
            }

            return effectBuilder.Instance(step, entity, painter, facade, data, effect, mode);
        }

        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Disposes every builder and then empties both maps while holding the lock. The
        /// definitions are dropped without being disposed.
        /// </summary>
        private void Clear()
        {
            var lockTaken = false;
            _lock.Enter(ref lockTaken);
            try
            {
                foreach (var kv in _builders)
                {
                    kv.Value.Dispose();
                }
                _builders.Clear();
                _effects.Clear();
            }
            finally
            {
                _lock.Exit();
            }
        }

        /// <summary>
        /// Uses the same resolution as Instance but throws instead of falling back, so it can check
        /// a code ahead of use. It returns nothing on success.
        /// </summary>
        public void CheckEffect(string effectCode)
        {
            var lockTaken = false;
            _lock.Enter(ref lockTaken);
            try
            {
                EffectDefinition effect;
                var builderCode = effectCode;
                if (_effects.TryGetValue(effectCode, out effect))
                {
                    builderCode = effect.Builder;
                }
                IEffectBuilder effectBuilder;
                if (!_builders.TryGetValue(builderCode, out effectBuilder))
                {
                    if (builderCode != effectCode)
                    {
                        throw new Exception("Unknown effect builder: " + builderCode);
                    }

                    throw new Exception("Unknown effect: " + effectCode);
                }
            }
            finally
            {
                _lock.Exit();
            }
        }
    }
}
