/*
 * Reads two sets of status codes from an item's configuration: statuses to apply and statuses to
 * remove, with the sets collapsing any duplicates. The builder creates one component per
 * configuration blob under the kind appliesStatus.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class AppliesStatusComponent : IDisposable
    {
        private HashSet<string> _statuses = new HashSet<string>();
        private HashSet<string> _removes = new HashSet<string>();

        public AppliesStatusComponent(Blob config)
        {
            // Statuses are read with GetList and removals with FetchList; each entry is converted
            // with GetString.
            foreach (var status in config.GetList("statuses"))
            {
                _statuses.Add(status.GetString());
            }

            foreach (var remove in config.FetchList("removes"))
            {
                _removes.Add(remove.GetString());
            }
        }

        /// <summary>
        /// Returns the live set, so a caller that modifies it changes this component for every
        /// later reader.
        /// </summary>
        public HashSet<string> GetStatuses()
        {
            return _statuses;
        }

        public HashSet<string> GetRemoves()
        {
            return _removes;
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

    }

    [System.Reflection.Obfuscation(Exclude = true)]
    internal sealed class AppliesStatusComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return "appliesStatus";
        }

        public object Instance(Blob config)
        {
            return new AppliesStatusComponent(config);
        }
    }
}
