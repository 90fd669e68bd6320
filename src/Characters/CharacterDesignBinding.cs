/*
 * Keeps a character's drawables in step with a design and outfit. Whenever either changes, it
 * starts an asynchronous load through the design database and swaps in the result on a later
 * Update, so Update must be called repeatedly. Only one load runs at a time; a newer change
 * cancels the running load through the shared flag and is picked up once that load ends. Callers
 * poll PollChanged or NotReady and take the new set with FetchDrawables, which clears the changed
 * flag.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Draw;
using Dornenor.Player;

namespace Dornenor.Characters
{
    public class CharacterDesignBinding
    {
        private Future<Dictionary<string, Drawable>> _future = null;
        private Dictionary<string, Drawable> _drawables;
        private CharacterDesign _currentDesign;
        private CharacterOutfit _currentOutfit;
        private bool _changed;

        /// <summary>
        /// Passed to the loader; setting Value to true asks the running load to stop.
        /// </summary>
        private Holder<bool> _futureCancellation = new Holder<bool>();

        /// <summary>
        /// Restored when a load yields null, so the next comparison sees a mismatch with the
        /// requested design and starts the load again.
        /// </summary>
        private CharacterDesign _previousDesign;
        private CharacterOutfit _previousOutfit;

        public void Dispose()
        {
            if (_futureCancellation != null) _futureCancellation.Value = true;
            if (_future != null)
            {
                _future.Dispose();
                _future = null;
            }
            if (_drawables != null)
            {
                foreach (var e in _drawables) e.Value.Dispose();
                _drawables = null;
            }
        }

        public void Update(CharacterDesign design, CharacterOutfit outfit)
        {
            if (_future != null)
            {
                if (_future.IsCompleted)
                {
                    // A null result means the load failed or was cancelled; the old drawables stay
                    // and the tracked design and outfit roll back.
                    var newDrawables = _future.Result();
                    if (newDrawables != null)
                    {
                        if (_drawables != null)
                        {
                            // The binding owns its drawables, so the old set is disposed before
                            // being replaced.
                            foreach (var e in _drawables) e.Value.Dispose();
                            _drawables = null;
                        }
                        _drawables = newDrawables;
                        _changed = true;
                    }
                    else
                    {
                        _currentDesign = _previousDesign;
                        _currentOutfit = _previousOutfit;
                    }

                    _future.Dispose();
                    _future = null;
                    _futureCancellation = null;
                }
            }

            // A null outfit never counts as a change, and the outfit already held is kept.
            if (_currentDesign == null || !design.Equals(_currentDesign) || (outfit != null && !outfit.Same(_currentOutfit)))
            {
                if (_futureCancellation != null)
                {
                    _futureCancellation.Value = true;
                }
                // While a load is still running, this call only cancels it; the new design is
                // compared again on an Update after that load completes.
                if (_future != null) return;

                _previousDesign = _currentDesign;
                _previousOutfit = _currentOutfit;

                _currentDesign = design.Clone();
                if (outfit != null) _currentOutfit = outfit.Clone();
                _futureCancellation = new Holder<bool>();
                _future = GameContext.CharacterDesignDatabase.LoadDesignFuture(_currentDesign, _currentOutfit, _futureCancellation);
            }
        }

        public Dictionary<string, Drawable> FetchDrawables()
        {
            _changed = false;
            return _drawables;
        }

        public bool PollChanged()
        {
            return _changed;
        }

        /// <summary>
        /// True while a change awaits fetching, while a load is running, or before any drawables
        /// have loaded.
        /// </summary>
        public bool NotReady()
        {
            return !((!_changed) && _future == null) || _drawables == null;
        }
    }
}
