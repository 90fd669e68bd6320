/*
 * Holds each control axis's state (force, held, press and release edges, and their timesteps) for
 * an entity, together with a queue of extended action blobs. Input arrives as a byte stream of
 * records. Each record starts with a channel byte: an axis index followed by a float force, 253
 * followed by a suppress flag, 254 followed by a serialized blob, or 252 to end the stream.
 * HandleControllerUpdate sets only forces; Update then derives held state and click edges from
 * them. Store, Restore and ApplyAvatarState move axis state to and from blobs. They use revision
 * counters to skip unchanged data and per-axis flags to decide which axes to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plukit.Base;

namespace Dornenor.Logic
{
	public sealed class EntityController
	{
		/// <summary>
		/// These channel bytes share one byte space with axis indices, and any byte that is not a
		/// channel is read as an axis.
		/// </summary>
		private const byte EndStreamChannel = 252;
		private const byte SuppressInputChannel = 253;
		private const byte ExtendedActionChannel = 254;

		private readonly Queue<Blob> _extendedActions = new Queue<Blob>();
		private readonly Wrapper<Holder<ControlState>>[] _states = new Wrapper<Holder<ControlState>>[ControlAxisHelper.Values.Length];
		private readonly bool[] _statesNeedStoring = new bool[ControlAxisHelper.Values.Length];
		/// <summary>
		/// A blob without a "revision" key reads as -1, which matches the initial _avatarRevision.
		/// The first ApplyAvatarState is therefore skipped for such a blob.
		/// </summary>
		private long _revision = 1;
		private long _avatarRevision = -1;
		private Timestep _lastUpdate;
		private bool _suppressed;
		private Timestep _handledPacketTimestep;

		public bool ImportantChange { get; private set; }

		/// <summary>
		/// Every axis starts at zero force and is flagged, so the first Store writes all axes and
		/// raises the revision to 2.
		/// </summary>
		public EntityController()
		{
			foreach (var axis in ControlAxisHelper.Values) {
				this._states[(int)axis] = new Wrapper<Holder<ControlState>>(new Holder<ControlState>(new ControlState
				{
					Force = 0,
					Down = false,
					DownClick = false,
					UpClick = false
				}));
				this._statesNeedStoring[(int)axis] = true;
			}
		}

		public ControlState ControlState(ControlAxis axis)
		{
			return this._states[(int)axis].Value.Value;
		}

		/// <summary>
		/// The returned blob is removed from the queue, so ClearExtendedCommands will not
		/// deallocate it.
		/// </summary>
		public bool PopExtendedAction(out Blob blob)
		{
			if (this._extendedActions.Count == 0) {
				blob = null;
				return false;
			}
			blob = this._extendedActions.Dequeue();
			return true;
		}

		public void HandleControllerUpdate(Timestep step, MemoryStream stream)
		{
			// A packet whose step is not newer than the last one handled is dropped completely,
			// including any actions it carries.
			if (step <= this._lastUpdate)
			{
				return;
			}

			this._lastUpdate = step;

			if (stream != null) {
				while (stream.Position < stream.Length) {
					var axisOrControlInstruction = stream.ReadByte();
					if (axisOrControlInstruction == ExtendedActionChannel) {
						Blob actionBlob;
						var allocator = BlobAllocator.AcquireAllocator();
						try {
							actionBlob = allocator.NewBlob(true);
							actionBlob.ReadConstructionStream(stream, allocator);
						} finally {
							BlobAllocator.ReleaseAllocator(ref allocator);
						}

						this._extendedActions.Enqueue(actionBlob);
					}
					else if (axisOrControlInstruction == SuppressInputChannel) {
						this._suppressed = stream.ReadBool();
					}
					else if (axisOrControlInstruction == EndStreamChannel) {
						break;
					} else {
						var axis = axisOrControlInstruction;
						var force = stream.ReadFloat();
						// An out-of-range axis has already had its float read, so skipping it
						// keeps the stream aligned on the next record.
						if (axis < 0 || axis >= this._states.Length) {
							continue;
						}
						var holder = this._states[axis].Value;
						// The axis is flagged only when the force really changes, for example 0.5
						// to 0.8, but not 0.5 to 0.5.
						this._statesNeedStoring[axis] |= holder.Value.Force != force;
						holder.Value.Force = force;
					}
				}

				// Rewinding lets the same stream be read again by other code.
				stream.Seek(0, SeekOrigin.Begin);
			}

			// Recorded even when the stream is null. Update stamps press and release timesteps
			// with this value.
			this._handledPacketTimestep = step;
		}

		/// <summary>
		/// Writes only flagged axes and then clears their flags. The revision is raised and written
		/// only when at least one axis was written, so readers that compare revisions skip
		/// unchanged data.
		/// </summary>
		public void Store(Blob blob)
		{
			var changes = false;
			for (var a = 0; a < this._states.Length; a++) {
				if (this._statesNeedStoring[a]) {
					changes = true;
					this._statesNeedStoring[a] = false;
					var state = this._states[a].Value;
					var stateBlob = blob.FetchBlob(ControlAxisHelper.AsString((ControlAxis)a));
					stateBlob.SetDouble("force", state.Value.Force);
					stateBlob.SetBool("pressed", state.Value.DownClick);
					stateBlob.SetBool("released", state.Value.UpClick);
					stateBlob.SetBool("down", state.Value.Down);
					stateBlob.SetTimestep("downts", state.Value.DownTimestep);
					stateBlob.SetTimestep("upts", state.Value.UpTimestep);
				}
			}
			if (changes) {
				this._revision++;
				blob.SetLong("revision", this._revision);
			}
		}

		public void Restore(Blob blob)
		{
			var newRevision = (int)blob.GetLong("revision", -1);
			// When the revision differs, every axis is overwritten from the blob and its flag
			// cleared, since local state now equals the blob. The stored revision is narrowed to
			// int before the comparison.
			if (newRevision != this._revision) {
				this._revision = newRevision;
				for (var a = 0; a < this._states.Length; a++) {
					var state = this._states[a].Value;
					this._statesNeedStoring[a] = false;
					var stateBlob = blob.FetchBlob(ControlAxisHelper.AsString((ControlAxis)a));
					state.Value.Force = (float)stateBlob.GetDouble("force", 0);
					state.Value.DownClick = stateBlob.GetBool("pressed");
					state.Value.UpClick = stateBlob.GetBool("released");
					state.Value.Down = stateBlob.GetBool("down");
					state.Value.DownTimestep = stateBlob.GetTimestep("downts", Timestep.Null);
					state.Value.UpTimestep = stateBlob.GetTimestep("upts", Timestep.Null);
				}
			}
			// Resets the timestep that HandleControllerUpdate compares the next packet's step
			// against.
			this._lastUpdate = new Timestep();
		}

		/// <summary>
		/// Tracks its own revision, separate from _revision. An axis is flagged for storing when
		/// its incoming fields differ from the current ones, and the whole new state is then copied
		/// in.
		/// </summary>
		public void ApplyAvatarState(Blob blob)
		{
			var newRevision = (int)blob.GetLong("revision", -1);
			if (newRevision != this._avatarRevision) {
				this._avatarRevision = newRevision;
				for (var a = 0; a < this._states.Length; a++) {
					var state = this._states[a].Value;
					var stateBlob = blob.FetchBlob(ControlAxisHelper.AsString((ControlAxis)a));
					var newState = state.Value;
					newState.Force = (float)stateBlob.GetDouble("force", 0);
					newState.DownClick = stateBlob.GetBool("pressed");
					newState.UpClick = stateBlob.GetBool("released");
					newState.Down = stateBlob.GetBool("down");
					newState.DownTimestep = stateBlob.GetTimestep("downts", Timestep.Null);
					newState.UpTimestep = stateBlob.GetTimestep("upts", Timestep.Null);
					this._statesNeedStoring[a] |= !(newState.Force == state.Value.Force && newState.DownClick == state.Value.DownClick &&
						newState.UpClick == state.Value.UpClick && newState.Down == state.Value.Down && !(newState.DownTimestep != state.Value.DownTimestep))
						|| newState.UpTimestep != state.Value.UpTimestep;
					state.Value = newState;
				}
			}
			this._lastUpdate = new Timestep();
		}

		/// <summary>
		/// Edge detection, for example: Down false with Force 0.7 gives Down true, DownClick true,
		/// and DownTimestep set to the handled packet step. The next Update at the same force
		/// clears DownClick. While suppressed, Down still follows the force but no clicks fire.
		/// ImportantChange is set when an axis marked in ServerImportantClickAxis changed or
		/// actions are queued.
		/// </summary>
		public void Update(Timestep step)
		{
			var changes = false;
			for (var a = 0; a < this._states.Length; a++) {
				var state = this._states[a].Value;
				var previous = state.Value.Down;
				var force = state.Value.Force > 0;
				var downClick = !previous && force && !this._suppressed;
				var upClick = previous && !force && !this._suppressed;
				var anyChange = force != state.Value.Down || state.Value.DownClick != downClick || state.Value.UpClick != upClick;
				state.Value.Down = force;
				state.Value.DownClick = downClick;
				state.Value.UpClick = upClick;
				if (state.Value.DownClick) {
					state.Value.DownTimestep = this._handledPacketTimestep;
				}
				if (state.Value.UpClick) {
					state.Value.UpTimestep = this._handledPacketTimestep;
				}
				this._statesNeedStoring[a] |= anyChange;
				if (ControlAxisHelper.ServerImportantClickAxis[a]) {
					changes |= anyChange;
				}

			}
			if (this._extendedActions.Count > 0) {
				changes = true;
			}
			this.ImportantChange = changes;
		}

		/// <summary>
		/// Writes every axis, the suppress flag and all queued actions without consuming the queue.
		/// No 252 terminator is written, so a reader stops at the end of the stream.
		/// </summary>
		public MemoryStream CreateFullControllerStream()
		{
			var stream = Allocator.MemoryStreamAllocator.Allocate(65536);
			for (var a = 0; a < this._states.Length; a++) {
				stream.WriteByte((byte)a);
				stream.WriteFloat(this._states[a].Value.Value.Force);
			}
			stream.WriteByte(SuppressInputChannel);
			stream.WriteBool(this._suppressed);
			foreach (var action in this._extendedActions) {
				stream.WriteByte(ExtendedActionChannel);
				action.WriteFull(stream);
			}

			stream.Seek(0, SeekOrigin.Begin);
			return stream;
		}

		/// <summary>
		/// Deallocates every queued action blob and empties the queue.
		/// </summary>
		public void ClearExtendedCommands()
		{
			if (this._extendedActions.Count == 0)
			{
				return;
			}
			var allocator = BlobAllocator.AcquireAllocator();
			try {
				foreach (var extendedCommand in this._extendedActions) {
					var cmd = extendedCommand;
					Blob.Deallocate(ref cmd, allocator);
				}
				if (this._extendedActions.Count > 0) {
					this._extendedActions.Clear();
				}
			} finally {
				BlobAllocator.ReleaseAllocator(ref allocator);
			}
		}

		public void ClearClicks()
		{
			for (var a = 0; a < this._states.Length; a++) {
				var state = this._states[a].Value;
				state.Value.DownClick = false;
				state.Value.UpClick = false;
			}
		}

		/// <summary>
		/// Writes only the actions, then a 252 terminator. ReadExtendedActions and
		/// SkipExtendedActions both read this format.
		/// </summary>
		public void WriteExtendedActions(MemoryStream stream)
		{
			foreach (var action in this._extendedActions) {
				stream.WriteByte(ExtendedActionChannel);
				action.WriteFull(stream);
			}

			stream.WriteByte(EndStreamChannel);
		}

		/// <summary>
		/// Stops just past the 252 byte. Any byte other than 252 or 254 throws, since only actions
		/// may appear here.
		/// </summary>
		public void ReadExtendedActions(MemoryStream stream)
		{
			while (stream.Position < stream.Length) {
				var axisOrControlInstruction = stream.ReadByte();
				if (axisOrControlInstruction == EndStreamChannel) {
					return;
				}
				if (axisOrControlInstruction == ExtendedActionChannel) {
					Blob actionBlob;
					var allocator = BlobAllocator.AcquireAllocator();
					try {
						actionBlob = allocator.NewBlob(true);
						actionBlob.ReadConstructionStream(stream, allocator);
					} finally {
						BlobAllocator.ReleaseAllocator(ref allocator);
					}

					this._extendedActions.Enqueue(actionBlob);
				} else {
					throw new Exception();
				}
			}
		}

		/// <summary>
		/// Reads the same format but frees each blob straight away, so the stream is advanced past
		/// the actions without keeping them.
		/// </summary>
		public static void SkipExtendedActions(MemoryStream stream)
		{
			while (stream.Position < stream.Length) {
				var axisOrControlInstruction = stream.ReadByte();
				if (axisOrControlInstruction == EndStreamChannel) {
					return;
				}
				if (axisOrControlInstruction == ExtendedActionChannel) {
					var allocator = BlobAllocator.AcquireAllocator();
					try {
						var actionBlob = allocator.NewBlob(true);
						actionBlob.ReadConstructionStream(stream, allocator);
						Blob.Deallocate(ref actionBlob, allocator);
					} finally {
						BlobAllocator.ReleaseAllocator(ref allocator);
					}
				}
				else {
					throw new Exception();
				}
			}
		}
	}
}
