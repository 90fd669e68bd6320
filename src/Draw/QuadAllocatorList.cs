/*
 * Stores many singly linked lists of quads in two parallel pooled arrays, one for values and one
 * for next links. Add puts a quad in front of a list and returns the new head, and Iterate returns
 * a head's quad together with the rest of the list. Slots are never freed one by one; Dispose
 * returns both arrays to their pools.
 */
using System;

namespace Dornenor.Draw
{
    public class QuadAllocatorList
    {
        /// <summary>
        /// Holds a 1-based slot number, so the default value 0 is the empty list. Add(q1, default)
        /// gives 1, Add(q2, that entry) gives 2, and iterating from 2 yields q2, then q1, then the
        /// end.
        /// </summary>
        public struct Entry
        {
            internal uint Position;

            public bool IsEnd()
            {
                return Position == 0;
            }
        }

        private uint _head;
        private int _length;
        private Quad[] _buffer;
        private uint[] _chain;
		
        public QuadAllocatorList(int size)
        {
            _buffer = Allocator.QuadAllocator.AllocateDirty(size);
            _chain = Allocator.UIntAllocator.AllocateDirty(size);
            // Capacity is the shorter of the two arrays, so both can hold every slot in use.
            _length = Math.Min(_buffer.Length, _chain.Length);
            _head = 0;
        }

        public void Dispose()
        {
            Allocator.QuadAllocator.Release(ref _buffer);
            Allocator.UIntAllocator.Release(ref _chain);
        }

        public Entry Add(Quad value, Entry slot)
        {
            if (_head == _length)
                Grow();
            var location = _head++;
            _buffer[location] = value;
            _chain[location] = slot.Position;
            Entry result;
            result.Position = location + 1;
            return result;
        }

        /// <summary>
        /// Doubles the capacity and throws unless the new arrays really are longer. Existing
        /// entries keep their slot numbers because they are copied to the same indices.
        /// </summary>
        private void Grow()
        {
            var newLength = _length*2;
            var newBuffer = Allocator.QuadAllocator.AllocateDirty(newLength);
            var newChain = Allocator.UIntAllocator.AllocateDirty(newLength);
            var newValidLength = Math.Min(newBuffer.Length, newChain.Length);
            if (newValidLength <= _length)
                throw new Exception();
            Array.Copy(_buffer, newBuffer, _length);
            Array.Copy(_chain, newChain, _length);
            Allocator.QuadAllocator.Release(ref _buffer);
            Allocator.UIntAllocator.Release(ref _chain);
            _buffer = newBuffer;
            _chain = newChain;
            _length = newValidLength;
        }

        /// <summary>
        /// Throws on the end entry, so callers must check IsEnd before each call.
        /// </summary>
        public Entry Iterate(Entry slot, out Quad value)
        {
            if (slot.Position == 0)
                throw new Exception();
            value = _buffer[slot.Position - 1];
            Entry result;
            result.Position = _chain[slot.Position - 1];
            return result;
        }
    }
}
