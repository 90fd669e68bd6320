/*
 * Pairs a concept with an attitude value and a multiplier, and persists them so the concept can be
 * rebuilt through the builder registered for its kind code.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Items;

namespace Dornenor.Behavior.Regards
{
    public struct Attitude
    {
        public float Value;

        /// <summary>
        /// The thresholds nest: 4.5 or more is favourite and therefore also liked, while 1.5 up to
        /// just under 4.5 is liked only.
        /// </summary>
        public bool IsFavorite()
        {
            return Value >= 4.5;
        }

        public bool IsLiked()
        {
            return Value >= 1.5;
        }
    }

    class MostFavoriteFirstSorter : IComparer<Regard>
    {
        /// <summary>
        /// Descending by value, so the most favoured regard sorts first.
        /// </summary>
        public int Compare(Regard x, Regard y)
        {
            // Arguments are swapped for descending order: with values 2 and 5, Compare(2, 5)
            // returns 1, so 5 sorts first.
            return y.Attitude.Value.CompareTo(x.Attitude.Value);
        }
    }

    public class Regard
    {
        private static readonly Dictionary<string, IConceptBuilder> _conceptBuilders;
        static Regard()
        {
            _conceptBuilders = new Dictionary<string, IConceptBuilder>();
            // Builders are keyed by their Kind(), and Restore depends on each stored kind having
            // an entry here.
            _conceptBuilders = Loader.Instance<IConceptBuilder>().ToStringKeyedDictionary(x => x.Kind());
        }

        public static IComparer<Regard> MostFavoriteFirstSorter = new MostFavoriteFirstSorter();


        public Concept Concept;
        public Attitude Attitude;

        public float Multiplier { get; private set; }

        public void Store(Blob blob)
        {

            var conceptBlob = blob.FetchBlob("concept");
            Concept.Store(conceptBlob);
            // The kind code is stored beside the concept so that Restore can choose the matching
            // builder.
            blob.SetString("kind", Concept.Kind());
            blob.SetDouble("attitude", Attitude.Value);
            blob.SetDouble("multiplier", Multiplier);
        }

        public void Restore(Blob blob)
        {
            var conceptBlob = blob.FetchBlob("concept");
            // An unknown kind makes the dictionary lookup throw KeyNotFoundException.
            Concept = _conceptBuilders[blob.GetString("kind")].Build(conceptBlob);
            Attitude = new Attitude();
            Attitude.Value = (float)blob.GetDouble("attitude");
            // Blobs that have no "multiplier" key restore with a multiplier of 1.
            Multiplier = (float)blob.GetDouble("multiplier", 1);
        }

        public bool RelatesTo(Item item)
        {
            return Concept.RelatesTo(item);
        }
    }
}
