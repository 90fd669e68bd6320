/*
 * Loads every ".reputation" asset into a level keyed by its code, and splits the levels into a
 * negative list and a positive list, each sorted by threshold. Files are parsed in parallel on the
 * worker, and each blob is freed as soon as its values are copied. GetCurrentReputationLevel maps
 * a value to a level by checking negative levels first and then walking up the positive ones.
 * GetReputationLevel looks a level up by code and throws if it is missing.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Modding;

namespace Dornenor.Reputation
{
    public sealed class ReputationDatabase
    {
        private readonly Dictionary<string, ReputationLevel> _levels = new Dictionary<string, ReputationLevel>();
        private readonly List<ReputationLevel> _orderedPositiveLevels = new List<ReputationLevel>();
        private readonly List<ReputationLevel> _orderedNegativeLevels = new List<ReputationLevel>();

        public void Initialize()
        {
            // All three collections are cleared so Initialize can be run again.
            _levels.Clear();
            _orderedPositiveLevels.Clear();
            _orderedNegativeLevels.Clear();

            var repFiles = GameContext.AssetBundleManager.FindByExtension(".reputation");

            var futures = new List<Future<ReputationLevel>>();
            foreach (var reputationFile in repFiles)
            {
                var fileCapture = reputationFile;
                futures.Add(GameContext.Worker.Execute(() =>
                {
                    try
                    {
                        var reputationBlob = BlobResourceLoader.FetchBlob(GameContext.Resources, fileCapture);
                        var data = new ReputationLevel(reputationBlob);
                        // ReputationLevel copies every value it needs, so the blob can be freed at
                        // once.
                        Blob.Deallocate(ref reputationBlob);
                        return data;
                    }
                    catch (Exception e)
                    {
                        throw new ContentBuildException("Exception while parsing reputation file: ", fileCapture, e);
                    }
                }));
            }
            foreach (var reputationFuture in futures)
            {
                GameContext.Worker.PumpWhileWaiting(reputationFuture);
                var data = reputationFuture.Result();
                // A duplicate code aborts loading; levels added before it remain.
                if (_levels.ContainsKey(data.Code))
                {
                    throw new Exception("Duplicate reputation level with code: " + data.Code);
                }
                _levels.Add(data.Code, data);
                if (data.Negative)
                {
                    _orderedNegativeLevels.Add(data);
                }
                else
                {
                    _orderedPositiveLevels.Add(data);
                }
            }
            // GetCurrentReputationLevel relies on both lists being in threshold order.
            _orderedNegativeLevels.SortBy(x=>x.Threshold);
            _orderedPositiveLevels.SortBy(x=>x.Threshold);
        }

        /// <summary>
        /// The first negative level the value meets wins. Otherwise, the result is the last
        /// positive level in an unbroken run of met thresholds: with thresholds 0, 100 and 500 and
        /// value 250, levels 0 and 100 are met and 500 is not, so 100 is returned. If no positive
        /// level is met, the result is null.
        /// </summary>
        public ReputationLevel GetCurrentReputationLevel(int repValue)
        {
            foreach (var negativeLevel in _orderedNegativeLevels)
            {
                if (negativeLevel.Meets(repValue))
                {
                    return negativeLevel;
                }
            }

            ReputationLevel reached = null;
            foreach (var positive in _orderedPositiveLevels)
            {
                if (positive.Meets(repValue))
                {
                    reached = positive;
                }
                else
                {
                    // Stops at the first threshold not met, relying on the sorted order.
                    break;
                }
            }
            return reached;
        }

        public ReputationLevel GetReputationLevel(string code)
        {
            ReputationLevel value;
            if (!_levels.TryGetValue(code, out value))
            {
                throw new Exception("No such reputation level: " + code);
            }
            return value;
        }
    }

    public class ReputationLevel
    {
        public string Code { get; private set; }
        public string Icon { get; private set; }
        public bool Negative { get; private set; }
        public int Threshold { get; private set; }
        public double Weight { get; private set; }
        public string ReputationGainedExpression { get; private set; }
        
        public ReputationLevel(Blob blob)
        {
            Code = blob.GetString("code");
            Icon = blob.GetString("icon");
            Negative = blob.GetBool("negative", false);
            // Read as a long and cast, so values outside the int range are truncated.
            Threshold = (int) blob.GetLong("threshold");
            Weight = blob.GetDouble("weight");
            // Falls back to a fixed expression name when the blob has none.
            ReputationGainedExpression = blob.GetString("expression", "dornenor.expression.Heart");
        }

        public bool Meets(int repValue)
        {
            // Positive levels are met at or above the threshold, negative ones strictly below it;
            // for a threshold of 100, a value of 100 meets the positive level, but only 99 or less
            // meets the negative one.
            return Negative ? repValue < Threshold : repValue >= Threshold;
        }
    }
}
