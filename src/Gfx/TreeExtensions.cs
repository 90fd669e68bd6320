using System;
using System.Collections.Generic;

namespace Dornenor.Gfx
{
    internal static class TreeExtensions
    {
        /// <summary>
        /// Every node of the tree under root, root included, depth first with each node before
        /// its children and children in their own order: the order bone indices are handed out.
        /// </summary>
        public static IEnumerable<T> Visit<T>(this T root, Func<T, IEnumerable<T>> children)
        {
            var pending = new Stack<T>();
            pending.Push(root);
            var reversed = new List<T>();
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                yield return node;
                reversed.Clear();
                var nodeChildren = children(node);
                if (nodeChildren != null)
                    reversed.AddRange(nodeChildren);
                for (var i = reversed.Count - 1; i >= 0; i--)
                    pending.Push(reversed[i]);
            }
        }
    }
}
