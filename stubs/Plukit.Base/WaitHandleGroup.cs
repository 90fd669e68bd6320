// Stands in for Plukit.Base.WaitHandleGroup (the maker's base library): a set of wait handles that
// a worker thread sleeps on until any of them is signalled. Written from the callers in src/
// (LodServer and ServerWorldManager workers).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Plukit.Base
{
	public sealed class WaitHandleGroup
	{
		private readonly List<WaitHandle> _slots = new List<WaitHandle>();
		private WaitHandle[] _armed;

		/// <summary>Adds a handle; returns its slot.</summary>
		public int AddHandle(WaitHandle handle)
		{
			if (handle == null) throw new ArgumentNullException("handle");
			_slots.Add(handle);
			_armed = null;
			return _slots.Count - 1;
		}

		/// <summary>Reserves a slot without a handle yet; an empty slot is not waited on.</summary>
		public int AddReplacementSlot()
		{
			_slots.Add(null);
			_armed = null;
			return _slots.Count - 1;
		}

		/// <summary>Blocks until one of the handles is signalled or the time runs out. Returns the
		/// slot of a signalled handle, or -1 on time-out (and at once when there is no handle).</summary>
		public int WaitAny(int milliseconds)
		{
			if (_armed == null) {
				var handles = new List<WaitHandle>();
				foreach (var handle in _slots) if (handle != null) handles.Add(handle);
				_armed = handles.ToArray();
			}
			if (_armed.Length == 0) return -1;
			int index = WaitHandle.WaitAny(_armed, milliseconds);
			if (index == WaitHandle.WaitTimeout) return -1;
			return _slots.IndexOf(_armed[index]);
		}
	}
}
