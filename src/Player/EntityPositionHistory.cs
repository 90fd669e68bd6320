/*
 * Keeps a short history of an entity's position, velocity, heading and standing block, and reads
 * back an interpolated state for a past timestep. Entries live in a 64-slot ring addressed by the
 * ever-increasing counters _head and _tail. _head - _tail is the entry count, and adding a 65th
 * entry drops the oldest.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Player {
	internal sealed class EntityPositionHistory {
		private readonly Entry[] _entries = new Entry[64];
		private int _head;
		private int _tail;

		private struct Entry : IComparable<Entry>, IEquatable<Entry> {
			public Timestep Step;
			public Heading Heading;
			public Vector3D Position;
			public Vector3D Velocity;
			public Vector3I? Standing;
			public long Revision;

			public Entry(Timestep step, Vector3D position, Vector3D velocity, Heading heading, Vector3I? standing, long revision) {
				Step = step;
				Position = position;
				Velocity = velocity;
				Heading = heading;
				Standing = standing;
				Revision = revision;
			}

			/// <summary>
			/// Ordering and equality use only Step.
			/// </summary>
			public int CompareTo(Entry other) {
				return Step.CompareTo(other.Step);
			}

			public bool Equals(Entry other) {
				return CompareTo(other) == 0;
			}
		}

		public void UpdatePosition(Timestep timestep, Timestep latestPhysicsTimestep, Vector3D position, Vector3D velocity, Heading heading, Vector3I? standing, long revision) {
			// A timestep no newer than the last entry's Step overwrites that entry instead of
			// appending a new one. Either way, the entry is stamped with latestPhysicsTimestep
			// rather than timestep.
			if (_head != _tail && _entries[(_head - 1) % _entries.Length].Step >= timestep) {
				_entries[(_head - 1) % _entries.Length] = new Entry(latestPhysicsTimestep, position, velocity, heading, standing, revision);
			} else {
				var index = _head % _entries.Length;
				_entries[index] = new Entry(latestPhysicsTimestep, position, velocity, heading, standing, revision);
				_head++;

				if (_head - _tail > _entries.Length)
					_tail++;
			}
		}

		public bool ReadHistoricalData(Timestep time, out Vector3D position, out Vector3D velocity, out Heading heading, out Vector3I? standing) {
			var entryCount = _head - _tail;
			int prev, next;

			if (entryCount == 0) {
				position = Vector3D.Zero;
				velocity = Vector3D.Zero;
				heading = Heading.Zero;
				standing = null;
				return false;
			}
			prev = 0;
			next = 0;
			// The scan ends with prev at the newest entry at or before time and next at the first
			// entry at or after it. If time is later than every entry, both stay at the last entry
			// reached.
			for (var j = _tail; j < _head; j++) {
				var index = j % entryCount;
				if (_entries[index].Step <= time) {
					prev = index;
					next = index;
				}
				if (_entries[index].Step >= time) {
					next = index;
					break;
				}
			}

			var prev0 = _entries[prev];
			var next0 = _entries[next];
			var lerp = 0f;

			// This is the fraction between the two steps: prev at 100, next at 200 and time 150
			// give 0.5.
			if (prev0.Step != next0.Step)
				lerp = Extensions.Clamp((time - prev0.Step) / (float)(next0.Step - prev0.Step), 0f, 1f);
			// Entries from different revisions are not blended; the earlier entry is returned as
			// it is.
			if (prev0.Revision != next0.Revision) {
				position = prev0.Position;
				velocity = prev0.Velocity;
				heading = prev0.Heading;
				standing = prev0.Standing;
			} else {
				position = Vector3D.Lerp(prev0.Position, next0.Position, lerp);
				velocity = Vector3D.Lerp(prev0.Velocity, next0.Velocity, lerp);
				heading = Heading.Lerp(prev0.Heading, next0.Heading, lerp);
				// Standing can't be blended, so the value from the nearer entry is taken.
				standing = (lerp < 0.5) ? prev0.Standing : next0.Standing;
			}
			return true;
		}
	}
}
