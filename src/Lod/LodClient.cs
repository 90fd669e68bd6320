/*
 * Receives level-of-detail chunk data from a connection, decodes it on a background worker thread,
 * and keeps one level of chunks per depth, which are drawn each frame. Receive queues the packet's
 * stream and wakes the worker. The worker parses Set and Delete commands and changes the matching
 * level while holding a spin lock. Update releases drawables the worker displaced, rebuilds which
 * chunks are drawn, smooths the cutoff distance and sends the server any change of the LOD
 * setting. Draw takes the same spin lock, so it does not read a level while the worker changes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Trace;

namespace Dornenor.Lod
{
	public sealed class LodClient : IDisposable
	{
		/// <summary>
		/// Created once in the constructor, so each RemoveAllRecursive call in RebuildVisibility
		/// reuses this delegate instead of converting the method group again.
		/// </summary>
		private readonly Func<KeyValuePair<LodChunkKey, LodClientChunk>, bool> _drawnFilter;

		/// <summary>
		/// Indexed by key depth in AddLodChunk and DeleteLodChunk, so only depths 0 to 3 have a
		/// level.
		/// </summary>
		private readonly Wrapper<LodLevel>[] _levels = new Wrapper<LodLevel>[4];

		private Event _event;

		/// <summary>
		/// Streams handed from Receive to the worker; the worker releases each one to the allocator
		/// after reading it.
		/// </summary>
		private LockedQueue<MemoryStream> _work = new LockedQueue<MemoryStream>();

		private Timestep _lastLodRebuild;

		/// <summary>
		/// Guards the levels and _drawableReleaseQueue, which the worker, Update and Draw all
		/// touch.
		/// </summary>
		private SpinLock _lock = new SpinLock(false);

		private bool _lodEnabled;

		private bool _lodNeedsRebuilding;

		private bool _stop;

		private float _lodCutOff;

		/// <summary>
		/// Keys that must not be drawn because finer data covers them; filled during
		/// RebuildVisibility and cleared at its end.
		/// </summary>
		private readonly LodChunkKeySet _disabledCache = new LodChunkKeySet(16384);

		/// <summary>
		/// Parent keys already evaluated in the current level's pass, so each group of siblings is
		/// decided once.
		/// </summary>
		private readonly LodChunkKeySet _handledCache = new LodChunkKeySet(16384);

		/// <summary>
		/// Receives the eight keys one level below a parent from KeysOneLevelDown.
		/// </summary>
		private readonly LodChunkKey[] _regionCache = new LodChunkKey[8];

		private Thread _worker;

		/// <summary>
		/// Drawables displaced by the worker's adds and deletes; Update releases them on its own
		/// thread.
		/// </summary>
		private Queue<VertexDrawable> _drawableReleaseQueue = new Queue<VertexDrawable>();

		/// <summary>
		/// Set once the chunk renderer has been seen or started; after that, a null renderer
		/// throws.
		/// </summary>
		private bool _startedOnce;

		public LodClient()
		{
			_drawnFilter = DrawnFilter;
			for (int i = 0; i < _levels.Length; i++)
			{
				_levels[i] = new Wrapper<LodLevel>(new LodLevel(i));
			}
			_event = new Event();
			_worker = new Thread(Worker);
			_worker.Start();
		}

		public void Dispose()
		{
			// Set before signalling so the worker's loops exit once the event wakes it.
			_stop = true;
			if (_event != null)
			{
				_event.Set();
			}
			ThreadHelper.Dispose(ref _worker);
			if (_event != null)
			{
				_event.Dispose();
				_event = null;
			}
			if (_work != null)
			{
				_work.Dispose();
				_work = null;
			}
			ClearAllClientSideData();
		}

		/// <summary>
		/// Returns true for covered keys, so RemoveAllRecursive drops them from the drawn map, and
		/// suspends drawing of that chunk as it goes.
		/// </summary>
		private bool DrawnFilter(KeyValuePair<LodChunkKey, LodClientChunk> entry)
		{
			if (_disabledCache.Contains(entry.Key))
			{
				entry.Value.SuspendDrawing();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Picks, per level, whether a group of eight siblings or their coarser parent is drawn, by
		/// marking hidden keys in _disabledCache, then syncs each level's drawn map with storage
		/// minus those keys.
		/// </summary>
		private void RebuildVisibility()
		{
			using (new TraceScope(TraceKeys.LodClient_RebuildVisibility))
			{
				_lodNeedsRebuilding = false;
				LodChunkKey[] regionCache = _regionCache;
				LodChunkKeySet handledCache = _handledCache;
				for (int i = 0; i < _levels.Length; i++)
				{
					LodChunkKeyMap<LodClientChunk> storage = _levels[i].Value._storage;
					handledCache.Clear();
					foreach (KeyValuePair<LodChunkKey, LodClientChunk> entry in storage)
					{
						LodChunkKey key = entry.Key;
						LodChunkKey parentKey = key.KeyOneLevelUp();
						// Add returns false when this parent's group was already handled in this
						// pass.
						if (!handledCache.Add(parentKey))
						{
							continue;
						}
						if (_disabledCache.Contains(key))
						{
							continue;
						}
						parentKey.KeysOneLevelDown(regionCache);
						bool allChildrenCovered = true;
						LodChunkKey[] children = regionCache;
						foreach (LodChunkKey child in children)
						{
							// A child counts as covered when it is stored at this level or is
							// already hidden by finer data.
							if (!_disabledCache.Contains(child) && !storage.ContainsKey(child))
							{
								allChildrenCovered = false;
								break;
							}
						}
						if (allChildrenCovered)
						{
							// All children are present, so the parent and its ancestors are
							// hidden. Example: from a depth 1 parent, depths 1, 2 and 3 are
							// disabled and the loop stops at depth 4, or earlier at an ancestor a
							// sibling group already disabled.
							while (parentKey.Depth < _levels.Length && _disabledCache.Add(parentKey))
							{
								parentKey = parentKey.KeyOneLevelUp();
							}
							continue;
						}
						// Coverage is partial: if the coarser parent exists and is still drawable,
						// all eight siblings are hidden so the parent draws instead of a mix of
						// detail.
						if (i + 1 < _levels.Length && _levels[i + 1].Value._storage.ContainsKey(parentKey) && !_disabledCache.Contains(parentKey))
						{
							LodChunkKey[] siblings = regionCache;
							foreach (LodChunkKey sibling in siblings)
							{
								_disabledCache.Add(sibling);
							}
						}
						// The parent itself stays drawable; only the levels above it are hidden.
						if (parentKey.Depth < _levels.Length)
						{
							parentKey = parentKey.KeyOneLevelUp();
							while (parentKey.Depth < _levels.Length && _disabledCache.Add(parentKey))
							{
								parentKey = parentKey.KeyOneLevelUp();
							}
						}
					}
				}
				for (int k = 0; k < _levels.Length; k++)
				{
					LodLevel level = _levels[k].Value;
					int count = level._drawn.Count;
					// The count is compared to detect whether the filter removed anything.
					level._drawn.RemoveAllRecursive(_drawnFilter);
					if (count != level._drawn.Count)
					{
						level.DrawnInvalidated = true;
					}
					foreach (KeyValuePair<LodChunkKey, LodClientChunk> entry in level._storage)
					{
						// Empty chunks and hidden keys are never added to the drawn map.
						if (!entry.Value.Empty && !_disabledCache.Contains(entry.Key) && !level._drawn.ContainsKey(entry.Key))
						{
							level.DrawnInvalidated = true;
							level._drawn[entry.Key] = entry.Value;
						}
					}
				}
				handledCache.Clear();
				_disabledCache.Clear();
			}
		}

		/// <summary>
		/// The attribute lets the outer catch also see corrupted-state exceptions on .NET
		/// Framework, so the worker logs before it ends.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		private void Worker()
		{
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			try
			{
				while (!_stop)
				{
					// After each wake the whole queue is drained, so one Set of the event can
					// cover several enqueued streams.
					_event.Wait();
					_event.Reset();
					while (!_stop)
					{
						if (!_work.TryDequeue(out MemoryStream stream))
						{
							break;
						}
						// While LOD is disabled, streams are dequeued and released without being
						// decoded.
						if (_lodEnabled)
						{
							try
							{
								byte[] buffer = stream.GetBuffer();
								long bufferOffset = stream.Seek(0L, SeekOrigin.Current) - stream.Position;
								while (true)
								{
									// Stream layout: a VLQ command, then for Set and Delete a
									// packed chunk key as a ulong and a VLQ depth; Done ends the
									// stream.
									LodCommand command = (LodCommand)(int)stream.ReadVlq();
									if (command == LodCommand.Done)
									{
										break;
									}
									ulong packed = stream.ReadULong();
									int depth = (int)stream.ReadVlq();
									LodChunkKey lodKey = new LodChunkKey(ChunkKey.FromPacked(packed), depth);
									bool lockTaken;
									switch (command)
									{
									case LodCommand.Delete:
									{
										lockTaken = false;
										_lock.Enter(ref lockTaken);
										DeleteLodChunk(lodKey, _drawableReleaseQueue);
										_lock.Exit();
										break;
									}
									case LodCommand.Set:
									{
										// A Set carries an int length followed by that many
										// compressed bytes. The position skips past them, and the
										// bytes are decompressed straight from the stream's
										// buffer.
										int length = stream.ReadInt();
										int start = (int)stream.Position;
										stream.Position += length;
										// Allocation and decompression happen outside the lock, so
										// the lock is held only for the map change.
										LodClientChunk lodClientChunk = Allocator.LodClientChunk.Allocate();
										lodClientChunk.Bind(lodKey);
										lodClientChunk.Uncompress(buffer, start + (int)bufferOffset, length);
										lockTaken = false;
										_lock.Enter(ref lockTaken);
										AddLodChunk(lodClientChunk.Key, lodClientChunk, _drawableReleaseQueue);
										_lock.Exit();
										break;
									}
									default:
										// An unknown command throws into the catch below, which
										// logs it and drops the rest of this stream.
										throw new ArgumentOutOfRangeException();
									}
								}
							}
							catch (Exception exception)
							{
								Logger.LogException(exception);
							}
						}
						// Reached whether decoding succeeded, failed or was skipped.
						Allocator.MemoryStreamAllocator.Release(ref stream);
					}
				}
			}
			catch (Exception exception)
			{
				Logger.LogCriticalException("Dornenor.Lod.LodClient.Worker exited with exception", exception);
			}
		}

		public void Draw(DeviceContext graphics, Vector3D renderOrigin, BoundingFrustum frustum, ref Matrix4F matrix, RenderMode renderMode)
		{
			using (new TraceScope(TraceKeys.LodClient_Draw))
			{
				bool lockTaken = false;
				_lock.Enter(ref lockTaken);
				// A non-default render mode draws only level 0.
				int levelCount = ((renderMode != default(RenderMode)) ? 1 : _levels.Length);
				for (int i = 0; i < levelCount; i++)
				{
					// The cutoff doubles per level, and the shader gets it squared. Example: a
					// cutoff of 8 gives 64 at level 0 and 4096 at level 3.
					float cutOff = _lodCutOff * (float)Math.Pow(2.0, i);
					graphics.SetShaderValue("xLodCutOff2", cutOff * cutOff);
					_levels[i].Value.Draw(graphics, renderOrigin, frustum, ref matrix, renderMode);
				}
				graphics.SetShaderValue("xZBias", 0f);
				_lock.Exit();
			}
		}

		public void Receive(DataPacket packet, DataConnection connection)
		{
			// TakeData hands the stream to this client; the worker releases it. The ack is written
			// at once, before decoding.
			MemoryStream data = packet.TakeData();
			_work.Enqueue(data);
			_event.Set();
			connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.LodAck));
		}

		/// <summary>
		/// Callers hold _lock; the key's depth selects the level.
		/// </summary>
		private void AddLodChunk(LodChunkKey lodKey, LodClientChunk lodChunk, Queue<VertexDrawable> drawableReleaseQueue)
		{
			_levels[lodKey.Depth].Value.AddLodChunk(lodKey, lodChunk, drawableReleaseQueue);
		}

		private void DeleteLodChunk(LodChunkKey lodKey, Queue<VertexDrawable> drawableReleaseQueue)
		{
			_levels[lodKey.Depth].Value.DeleteLodChunk(lodKey, drawableReleaseQueue);
		}

		public void Update(Timestep step, DataConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			using (new TraceScope(TraceKeys.LodClient_Update))
			{
				if (ClientContext.ChunkRenderer == null)
				{
					if (_startedOnce)
					{
						throw new ArgumentNullException("ClientContext.ChunkRenderer", "Chunkrenderer is inactive after starting it.");
					}
					ClientContext.StartChunkRenderer();
					_startedOnce = true;
				}
				else
				{
					_startedOnce = true;
				}
				int activeChunks = ClientContext.ChunkRenderer.ActiveChunks();
				// Target is a quarter of the active chunk count, capped at 16, and the cutoff
				// moves 1% toward it per update. Example: 40 chunks give a target of 10; from 0
				// the cutoff becomes 0.1.
				float targetCutOff = Math.Min((float)activeChunks / 4f, 16f);
				_lodCutOff = _lodCutOff * 0.99f + targetCutOff * 0.01f;
				bool lockTaken = false;
				_lock.Enter(ref lockTaken);
				// Drained under the lock because the worker enqueues into this queue.
				while (_drawableReleaseQueue.Count > 0)
				{
					VertexDrawable vertexDrawable = _drawableReleaseQueue.Dequeue();
					VertexDrawable.Release(ref vertexDrawable);
				}
				for (int i = 0; i < _levels.Length; i++)
				{
					if (_levels[i].Value.StorageInvalidated)
					{
						_lodNeedsRebuilding = true;
					}
				}
				// Rebuilds are rate-limited by LodRebuildInterval; _lodNeedsRebuilding stays set
				// until RebuildVisibility clears it.
				if (_lodEnabled && _lodNeedsRebuilding && !(step - _lastLodRebuild < Constants.LodRebuildInterval))
				{
					_lastLodRebuild = step;
					RebuildVisibility();
				}
				_lock.Exit();
				// The server is told of each change of the setting; turning LOD off also clears
				// every level under the lock.
				if (_lodEnabled != Constants.LodEnabled)
				{
					_lodEnabled = Constants.LodEnabled;
					Blob settings = BlobAllocator.Blob(keepMemory: true);
					settings.SetBool("enabled", _lodEnabled);
					connection.Write(Allocator.DataPacketAllocator.Allocate().Initialize(DataPacketKind.LodSettings, settings, null, writeDataFull: true));
					Blob.Deallocate(ref settings);
					if (!_lodEnabled)
					{
						lockTaken = false;
						_lock.Enter(ref lockTaken);
						ClearAllClientSideData();
						_lock.Exit();
					}
				}
			}
		}

		private void ClearAllClientSideData()
		{
			for (int i = 0; i < _levels.Length; i++)
			{
				LodLevel level = _levels[i].Value;
				level.Reset();
			}
		}
	}
}
