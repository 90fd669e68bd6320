/*
 * Stores (priority, value) pairs in a list laid out as a binary heap: a node at index i has
 * children at 2i+1 and 2i+2 and its parent at (i-1)/2. Enqueue appends the pair and moves it up
 * while its parent has a larger priority. Dequeue takes the root, moves the last pair to the root
 * and moves it down towards the smaller child. Both run in time logarithmic in the count. The list
 * keeps at the root a pair with no larger priority than any other.
 */
using System.Collections.Generic;

namespace Dornenor.Collections
{
    /// <summary>
    /// Min-priority queue on a binary heap: Dequeue hands back the value with the lowest
    /// priority first, as path searches want for their lowest score. Values of equal priority
    /// come out in no set order.
    /// </summary>
    public sealed class PriorityQueue<T>
    {
        /// <summary>
        /// Key is the priority and Value the stored item, the reverse of the Enqueue argument
        /// order.
        /// </summary>
        private readonly List<KeyValuePair<int, T>> _heap = new List<KeyValuePair<int, T>>();

        public void Enqueue(T value, int priority)
        {
            _heap.Add(new KeyValuePair<int, T>(priority, value));
            int index = _heap.Count - 1;
            while (index > 0)
            {
                int parent = (index - 1) / 2;
                // The loop stops on equal priority as well, so a new pair never moves above a
                // parent with the same priority. With priorities [2, 5, 3], enqueuing 1 puts it at
                // index 3, swaps it with 5 at index 1, then with 2 at the root.
                if (_heap[parent].Key <= _heap[index].Key)
                    break;
                Swap(index, parent);
                index = parent;
            }
        }

        public bool Dequeue(out T value, out int priority)
        {
            // An empty queue returns false with default outputs instead of throwing.
            if (_heap.Count == 0)
            {
                value = default(T);
                priority = 0;
                return false;
            }
            value = _heap[0].Value;
            priority = _heap[0].Key;
            int last = _heap.Count - 1;
            // With a single element, last is 0: the root is assigned to itself and then removed,
            // the count becomes 0, and the loop exits at once.
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);
            int index = 0;
            int count = _heap.Count;
            while (true)
            {
                int left = index * 2 + 1;
                if (left >= count)
                    break;
                int smallest = left;
                int right = left + 1;
                // The right child is chosen only when it is strictly smaller, so ties go to the
                // left child.
                if (right < count && _heap[right].Key < _heap[left].Key)
                    smallest = right;
                // The loop stops once the moved pair is no larger than its smaller child, which
                // restores the heap order.
                if (_heap[index].Key <= _heap[smallest].Key)
                    break;
                Swap(index, smallest);
                index = smallest;
            }
            return true;
        }

        public void Clear()
        {
            _heap.Clear();
        }

        private void Swap(int a, int b)
        {
            var temp = _heap[a];
            _heap[a] = _heap[b];
            _heap[b] = temp;
        }
    }
}
