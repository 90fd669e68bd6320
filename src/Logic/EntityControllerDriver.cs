/*
 * Client-side counterpart of EntityController. It collects axis forces, the suppress flag and
 * queued action blobs, then encodes only what changed into one reused stream. The stream uses the
 * axis, 253 and 254 channel records that EntityController.HandleControllerUpdate reads. Callers
 * feed UpdateStates and AddExtendedAction, check HasChanges, call BuildControllerUpdateStream,
 * then read ControllerUpdateStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Client;

namespace Dornenor.Logic
{
	public sealed class EntityControllerDriver : IDisposable
	{
		private const byte SuppressInputChannel = 253;
		private const byte ExtendedActionChannel = 254;

		public EntityId ControlledEntityId { get; private set; }
		/// <summary>
		/// Always the same stream instance; each build overwrites its contents.
		/// </summary>
		public MemoryStream ControllerUpdateStream { get {
				return this._stream;
		} }

		private readonly float[] _stateForces = new float[ControlAxisHelper.Values.Length];
		private readonly MemoryStream _stream = new MemoryStream();
		private readonly Queue<Blob> _extendedActions = new Queue<Blob>();
		private readonly bool[] _updatedStates = new bool[ControlAxisHelper.Values.Length];

		private bool _hasChanges;
		private bool _suppressed;

		public EntityControllerDriver()
		{
			this.SetControlledEntityId(new EntityId());
		}

		public void Dispose()
		{
			this._stream.Dispose();
			while (this._extendedActions.Count > 0) {
				var blob = this._extendedActions.Dequeue();
				Blob.Deallocate(ref blob);
			}
		}

		public void SetControlledEntityId(EntityId entityId)
		{
			Logger.WriteLine("Now controlling entity: " + entityId.ToString());
			this.ControlledEntityId = entityId;
		}

		/// <summary>
		/// Only axes whose force changed are flagged. For example, 0 to 1 marks the axis, while 1
		/// to 1 does not.
		/// </summary>
		public void UpdateStates(ControlAxisMap<UserInputState> updatedStates, bool suppressed)
		{
			if (suppressed != this._suppressed)
				this._hasChanges = true;
			this._suppressed = suppressed;
			foreach (var pair in updatedStates) {
				if (this._stateForces[(int)pair.Key] != pair.Value.Force) { 
					this._hasChanges = true;
					this._updatedStates[(int)pair.Key] = true;
					this._stateForces[(int)pair.Key] = pair.Value.Force;
				}
			}
		}

		public bool IsInControl()
		{
			// The default EntityId from the constructor has Id 0, so this is false until an id is
			// set.
			return this.ControlledEntityId != EntityId.NullEntityId;
		}

		public bool HasChanges()
		{
			return this._hasChanges;
		}

		/// <summary>
		/// The stream is truncated first. Any change also writes the suppress flag. Actions are
		/// dequeued and deallocated after being written. No 252 terminator is added, and the stream
		/// is rewound for reading.
		/// </summary>
		public void BuildControllerUpdateStream()
		{
			this._stream.SetLength(0);
			for (var axis = 0; axis < this._stateForces.Length; axis++) {
				if (this._updatedStates[axis]) {
					this._updatedStates[axis] = false;
					this._stream.WriteByte((byte)axis);
					this._stream.WriteFloat(this._stateForces[axis]);
				}
			}
			if (this._hasChanges) {
				this._stream.WriteByte(SuppressInputChannel);
				this._stream.WriteBool(this._suppressed);
			}
			while (this._extendedActions.Count > 0) {
				this._stream.WriteByte(ExtendedActionChannel);
				var action = this._extendedActions.Dequeue();
				action.WriteFull(this._stream);
				Blob.Deallocate(ref action);
			}
			this._hasChanges = false;
			this._stream.Seek(0, SeekOrigin.Begin);
		}

		/// <summary>
		/// The driver takes over the blob and frees it once it has been written or when the driver
		/// is disposed.
		/// </summary>
		public void AddExtendedAction(Blob action)
		{
			this._extendedActions.Enqueue(action);
			this._hasChanges = true;
		}
	}
}
