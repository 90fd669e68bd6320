/*
 * Holds one static pool per element or object type used throughout the program, and offers
 * operations that act on all of them together. The pools are built in static field initializers,
 * so they exist before any member of this class runs. Cleanup and SetMode pass the same argument
 * to every pool in turn. The first SetMode call also installs an out-of-memory hook. When that
 * hook fires, it may run a helper program once, records the working set in a shared buffer, forces
 * a critical cleanup of every pool and hands the collected text back to the logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Plukit.Base;
using LZ4Net;
using Dornenor.Behavior;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.EntityStorage;
using Dornenor.Lighting;
using Dornenor.Logic;
using Dornenor.Lod;
using Dornenor.Rendering;
using Dornenor.Sound;
using Dornenor.Tiles;
using Color = Microsoft.Xna.Framework.Color;

namespace Dornenor {
	public class Allocator {
		/// <summary>
		/// Pools built with FixedSizeArrayAllocator take four arguments here: a leading number, a
		/// flag, a count and a value of the element type. The count is
		/// Constants.TileLightPreAllocation for the first two pools and 0 for every other one.
		/// ChunkTileAllocator uses the tile-light constant too.
		/// </summary>
		public static readonly FixedSizeArrayAllocator<ChunkTile> ChunkTileAllocator = new FixedSizeArrayAllocator<ChunkTile>(512, false, Constants.TileLightPreAllocation, new ChunkTile() { Data = 0xFEFEFEFE });
		public static readonly FixedSizeArrayAllocator<TileLight> TileLightAllocator = new FixedSizeArrayAllocator<TileLight>(512, false, Constants.TileLightPreAllocation, new TileLight { Lighting = new RootedColor { PackedValue = 0xFEFEFEFE } });
		public static readonly FixedSizeArrayAllocator<TileSun> TileSunAllocator = new FixedSizeArrayAllocator<TileSun>(512, false, 0, new TileSun { Lighting = 254 });

		/// <summary>
		/// These two pools share the leading number 4913 and differ only in element type and in the
		/// element value passed.
		/// </summary>
		public static readonly FixedSizeArrayAllocator<RootedColor> RootedColor4913Allocator = new FixedSizeArrayAllocator<RootedColor>(4913, false, 0, new RootedColor { PackedValue = 0xFEFEFEFE });
		public static readonly FixedSizeArrayAllocator<Vector3F> Vector3F_4913Allocator = new FixedSizeArrayAllocator<Vector3F>(4913, false, 0, new Vector3F(13, 13, 13));

		/// <summary>
		/// AllocateChunk is the entry point that takes a Chunk from this pool and also initialises
		/// it.
		/// </summary>
		public static readonly InstanceAllocator<Chunk> ChunkAllocator = new InstanceAllocator<Chunk>();

		/// <summary>
		/// HeapedArrayAllocator gets no leading number, only the flag and an element value. Every
		/// packed member named in the vertex initializer is set to the same packed value.
		/// </summary>
		public static readonly HeapedArrayAllocator<VoxelVertex> VoxelVertexAllocator = new HeapedArrayAllocator<VoxelVertex>(false, new VoxelVertex() {Position = new Byte4 { PackedValue = 0xFEFEFEFE }, Color = new Color { PackedValue = 0xFEFEFEFE }, Lighting = new RootedColor { PackedValue = 0xFEFEFEFE }, Emissive = new RootedColor { PackedValue = 0xFEFEFEFE }});
		public static readonly HeapedArrayAllocator<CompactVoxelVertex> CompactVoxelVertexAllocator = new HeapedArrayAllocator<CompactVoxelVertex>(false, new CompactVoxelVertex() { Position = new Byte4 { PackedValue = 0xFEFEFEFE }, Color = new Color { PackedValue = 0xFEFEFEFE } });

		/// <summary>
		/// These are the primitive-type array pools. Each is given a value of its own type, and
		/// QuadAllocator alone passes default(Quad).
		/// </summary>
		public static readonly HeapedArrayAllocator<int> IntAllocator = new HeapedArrayAllocator<int>(false, -1024);
		public static readonly HeapedArrayAllocator<bool> BoolAllocator = new HeapedArrayAllocator<bool>(false, true);
		public static readonly HeapedArrayAllocator<uint> UIntAllocator = new HeapedArrayAllocator<uint>(false, 0xFEFEFEFE);
		public static readonly HeapedArrayAllocator<Quad> QuadAllocator = new HeapedArrayAllocator<Quad>(false, default(Quad));
		public static readonly HeapedArrayAllocator<byte> ByteAllocator = new HeapedArrayAllocator<byte>(false, 254);
		/// <summary>
		/// The Tile value carries a new TileConfiguration and a ChunkTile built through its uint
		/// constructor, unlike the initializer syntax used for TileStripAllocator's ChunkTile.
		/// </summary>
		public static readonly HeapedArrayAllocator<Tile> TileAllocator = new HeapedArrayAllocator<Tile>(false, new Tile { Configuration = new TileConfiguration(), ChunkTile = new ChunkTile(0xFEFEFEFE) });
		public static readonly HeapedArrayAllocator<float> FloatAllocator = new HeapedArrayAllocator<float>(false, 13f);
		public static readonly HeapedArrayAllocator<Color> ColorAllocator = new HeapedArrayAllocator<Color>(false, new Color { PackedValue = 0xFEFEFEFE });
		/// <summary>
		/// This is a fixed-size pool among the heaped ones, with the largest leading number in the
		/// class.
		/// </summary>
		public static readonly FixedSizeArrayAllocator<Color> LayerColorAllocator = new FixedSizeArrayAllocator<Color>(110592, false, 0, new Color { PackedValue = 0xFEFEFEFE });
		public static readonly HeapedArrayAllocator<VertexDrawableRevoxilizationResampler.ResampledVoxelFace> ResampledVoxelFaceAllocator = new HeapedArrayAllocator<VertexDrawableRevoxilizationResampler.ResampledVoxelFace>(false, new VertexDrawableRevoxilizationResampler.ResampledVoxelFace { Samples = new QuadAllocatorList.Entry { Position = 0xFEFEFEFE } });

		/// <summary>
		/// From here on most pools hand out object instances rather than arrays.
		/// MemoryStreamAllocator has its own pool type but takes part in Cleanup and SetMode like
		/// the rest.
		/// </summary>
		public static readonly MemoryStreamAllocator MemoryStreamAllocator = new MemoryStreamAllocator();
		public static readonly InstanceAllocator<DataPacket> DataPacketAllocator = new InstanceAllocator<DataPacket>();
		public static readonly InstanceAllocator<Rendering.VertexStorage.VertexReference> VertexReferenceAllocator = new InstanceAllocator<Rendering.VertexStorage.VertexReference>();
		public static readonly InstanceAllocator<ChunkMap> ChunkMapAllocator = new InstanceAllocator<ChunkMap>();
		public static readonly InstanceAllocator<ChunkMap.Entry> ChunkMapEntryAllocator = new InstanceAllocator<ChunkMap.Entry>();
		public static readonly InstanceAllocator<LightingBatch> LightingBatchAllocator = new InstanceAllocator<LightingBatch>();
		public static readonly InstanceAllocator<LZ4Codec.LZ4EncodeContext> LZ4EncodeContextAllocator = new InstanceAllocator<LZ4Codec.LZ4EncodeContext>();
		public static readonly InstanceAllocator<DeterministicRandom> DeterministicRandomAllocator = new InstanceAllocator<DeterministicRandom>();
		public static readonly InstanceAllocator<Lyst<Pair<Vector3I, Tile>>> Vector3ITileLystAllocator = new InstanceAllocator<Lyst<Pair<Vector3I, Tile>>>();
		public static readonly InstanceAllocator<Lyst<Vector3I>> Vector3ILystAllocator = new InstanceAllocator<Lyst<Vector3I>>();
		public static readonly InstanceAllocator<List<ItemStack>> ItemStackListAllocator = new InstanceAllocator<List<ItemStack>>();
		public static readonly InstanceAllocator<Dictionary<string, Timestep>> TimestepDict = new InstanceAllocator<Dictionary<string, Timestep>>();
		public static readonly InstanceAllocator<EffectRenderer> EffectRenderer = new InstanceAllocator<EffectRenderer>();
		public static readonly InstanceAllocator<TotemParticleRenderer> TotemParticleRenderer = new InstanceAllocator<TotemParticleRenderer>();
		public static readonly InstanceAllocator<LodClientChunk> LodClientChunk = new InstanceAllocator<LodClientChunk>();
		public static readonly InstanceAllocator<QuadConverter.Record> QuadConverterRecord = new InstanceAllocator<QuadConverter.Record>();
		public static readonly InstanceAllocator<VertexDrawable> VertexDrawableAllocator = new InstanceAllocator<VertexDrawable>();
		public static readonly InstanceAllocator<Vector3IMap<Tile>> TileVector3IMap = new InstanceAllocator<Vector3IMap<Tile>>();
		public static readonly InstanceAllocator<Lyst<Entity>> EntityLystAllocator = new InstanceAllocator<Lyst<Entity>>();
		public static readonly InstanceAllocator<EntityIdSet> EntityIdSetAllocator = new InstanceAllocator<EntityIdSet>();
		public static readonly InstanceAllocator<PriorityQueue<MeshNode>> PriorityQueueAllocator = new InstanceAllocator<PriorityQueue<MeshNode>>();
		/// <summary>
		/// This is the only pool in the class declared internal rather than public.
		/// </summary>
		internal static readonly InstanceAllocator<ClientWorldContext> ClientWorldContextAllocator = new InstanceAllocator<ClientWorldContext>();
		public static readonly InstanceAllocator<RenderChunk.ChunkBuilderState> ChunkBuilderStates = new InstanceAllocator<RenderChunk.ChunkBuilderState>();
		public static readonly InstanceAllocator<LodServer.Build0Context> Build0ContextAllocator = new InstanceAllocator<LodServer.Build0Context>();
		public static readonly InstanceAllocator<Int32Map<Lyst<int>>> IntLystInt32MapAllocator = new InstanceAllocator<Int32Map<Lyst<int>>>();
		public static readonly InstanceAllocator<Lyst<int>> IntLystAllocator = new InstanceAllocator<Lyst<int>>();
		/// <summary>
		/// This fixed-size Tile pool sits beside the heaped TileAllocator, and every pool in the
		/// class passes false as its flag.
		/// </summary>
		public static readonly FixedSizeArrayAllocator<Tile> TileStripAllocator = new FixedSizeArrayAllocator<Tile>(36, false, 0, new Tile { Configuration = new TileConfiguration(), ChunkTile = new ChunkTile() { Data = 0xFEFEFEFE } });
		public static readonly InstanceAllocator<EntityIdMap<ChunkEntitiesManager.EntityDetails>> EntityDetailsMap = new InstanceAllocator<EntityIdMap<ChunkEntitiesManager.EntityDetails>>();
		public static readonly InstanceAllocator<SoundManager.SoundEntry> SoundEntriesAllocator = new InstanceAllocator<SoundManager.SoundEntry>();
		public static readonly InstanceAllocator<Lyst<string>> StringLystAllocator = new InstanceAllocator<Lyst<string>>();
		public static readonly InstanceAllocator<Lyst<Pair<Drawable, Matrix4F>>> DrawableMatrixLyst = new InstanceAllocator<Lyst<Pair<Drawable, Matrix4F>>>();
		public static readonly InstanceAllocator<Int32Map<Vector3F>> Vector3FIntMapAllocator = new InstanceAllocator<Int32Map<Vector3F>>();
		public static readonly InstanceAllocator<Lyst<Pair<DykstraGridPosition, bool>>> DykstraConnectionList = new InstanceAllocator<Lyst<Pair<DykstraGridPosition, bool>>>();
		public static readonly InstanceAllocator<MeshPath> DykstraMeshPath = new InstanceAllocator<MeshPath>();
		public static readonly InstanceAllocator<PartedQuadList> PartedQuadList = new InstanceAllocator<PartedQuadList>();
		/// <summary>
		/// Takes a Chunk from ChunkAllocator, calls InitialAcquire with ct, and only then assigns
		/// Key. The chunk is returned with both steps done, so callers should go through this
		/// method rather than ChunkAllocator directly to get an initialised chunk.
		/// </summary>
		public static Chunk AllocateChunk(Tiles.ChunkKey key, Tiles.CT ct) {
			Chunk chunk = ChunkAllocator.Allocate();
			chunk.InitialAcquire(ct);
			chunk.Key = key;
			return chunk;
		}
		/// <summary>
		/// Calls Cleanup with the same flag on every pool declared above, one after another.
		/// OutOfMemoryExceptionHandler passes true. A pool added to this class must also be added
		/// here, or neither normal nor critical cleanup reaches it.
		/// </summary>
		public static void Cleanup(bool critical) {
			ChunkTileAllocator.Cleanup(critical);
			TileLightAllocator.Cleanup(critical);
			TileSunAllocator.Cleanup(critical);
			RootedColor4913Allocator.Cleanup(critical);
			Vector3F_4913Allocator.Cleanup(critical);
			ChunkAllocator.Cleanup(critical);
			VoxelVertexAllocator.Cleanup(critical);
			CompactVoxelVertexAllocator.Cleanup(critical);
			IntAllocator.Cleanup(critical);
			UIntAllocator.Cleanup(critical);
			BoolAllocator.Cleanup(critical);
			QuadAllocator.Cleanup(critical);
			ByteAllocator.Cleanup(critical);
			TileAllocator.Cleanup(critical);
			ColorAllocator.Cleanup(critical);
			FloatAllocator.Cleanup(critical);
			LayerColorAllocator.Cleanup(critical);
			MemoryStreamAllocator.Cleanup(critical);
			DataPacketAllocator.Cleanup(critical);
			VertexReferenceAllocator.Cleanup(critical);
			ChunkMapAllocator.Cleanup(critical);
			ChunkMapEntryAllocator.Cleanup(critical);
			LightingBatchAllocator.Cleanup(critical);
			LZ4EncodeContextAllocator.Cleanup(critical);
			DeterministicRandomAllocator.Cleanup(critical);
			Vector3ITileLystAllocator.Cleanup(critical);
			Vector3ILystAllocator.Cleanup(critical);
			ItemStackListAllocator.Cleanup(critical);
			TimestepDict.Cleanup(critical);
			EffectRenderer.Cleanup(critical);
			TotemParticleRenderer.Cleanup(critical);
			LodClientChunk.Cleanup(critical);
			QuadConverterRecord.Cleanup(critical);
			VertexDrawableAllocator.Cleanup(critical);
			TileVector3IMap.Cleanup(critical);
			EntityLystAllocator.Cleanup(critical);
			EntityIdSetAllocator.Cleanup(critical);
			PriorityQueueAllocator.Cleanup(critical);
			ClientWorldContextAllocator.Cleanup(critical);
			ChunkBuilderStates.Cleanup(critical);
			ResampledVoxelFaceAllocator.Cleanup(critical);
			Build0ContextAllocator.Cleanup(critical);
			IntLystInt32MapAllocator.Cleanup(critical);
			IntLystAllocator.Cleanup(critical);
			TileStripAllocator.Cleanup(critical);
			EntityDetailsMap.Cleanup(critical);
			SoundEntriesAllocator.Cleanup(critical);
			StringLystAllocator.Cleanup(critical);
			DrawableMatrixLyst.Cleanup(critical);
			Vector3FIntMapAllocator.Cleanup(critical);
			DykstraConnectionList.Cleanup(critical);
			DykstraMeshPath.Cleanup(critical);
			PartedQuadList.Cleanup(critical);
		}
		/// <summary>
		/// Forwards enabled to every pool, in the same order as Cleanup, and a new pool needs a
		/// line here as well.
		/// </summary>
		public static void SetMode(bool enabled)
		{
			ChunkTileAllocator.SetMode(enabled);
			TileLightAllocator.SetMode(enabled);
			TileSunAllocator.SetMode(enabled);
			RootedColor4913Allocator.SetMode(enabled);
			Vector3F_4913Allocator.SetMode(enabled);
			ChunkAllocator.SetMode(enabled);
			VoxelVertexAllocator.SetMode(enabled);
			CompactVoxelVertexAllocator.SetMode(enabled);
			IntAllocator.SetMode(enabled);
			UIntAllocator.SetMode(enabled);
			BoolAllocator.SetMode(enabled);
			QuadAllocator.SetMode(enabled);
			ByteAllocator.SetMode(enabled);
			TileAllocator.SetMode(enabled);
			ColorAllocator.SetMode(enabled);
			FloatAllocator.SetMode(enabled);
			LayerColorAllocator.SetMode(enabled);
			MemoryStreamAllocator.SetMode(enabled);
			DataPacketAllocator.SetMode(enabled);
			VertexReferenceAllocator.SetMode(enabled);
			ChunkMapAllocator.SetMode(enabled);
			ChunkMapEntryAllocator.SetMode(enabled);
			LightingBatchAllocator.SetMode(enabled);
			LZ4EncodeContextAllocator.SetMode(enabled);
			DeterministicRandomAllocator.SetMode(enabled);
			Vector3ITileLystAllocator.SetMode(enabled);
			Vector3ILystAllocator.SetMode(enabled);
			ItemStackListAllocator.SetMode(enabled);
			TimestepDict.SetMode(enabled);
			EffectRenderer.SetMode(enabled);
			TotemParticleRenderer.SetMode(enabled);
			LodClientChunk.SetMode(enabled);
			QuadConverterRecord.SetMode(enabled);
			VertexDrawableAllocator.SetMode(enabled);
			TileVector3IMap.SetMode(enabled);
			EntityLystAllocator.SetMode(enabled);
			EntityIdSetAllocator.SetMode(enabled);
			PriorityQueueAllocator.SetMode(enabled);
			ClientWorldContextAllocator.SetMode(enabled);
			ChunkBuilderStates.SetMode(enabled);
			ResampledVoxelFaceAllocator.SetMode(enabled);
			Build0ContextAllocator.SetMode(enabled);
			IntLystInt32MapAllocator.SetMode(enabled);
			IntLystAllocator.SetMode(enabled);
			TileStripAllocator.SetMode(enabled);
			EntityDetailsMap.SetMode(enabled);
			SoundEntriesAllocator.SetMode(enabled);
			StringLystAllocator.SetMode(enabled);
			DrawableMatrixLyst.SetMode(enabled);
			Vector3FIntMapAllocator.SetMode(enabled);
			DykstraConnectionList.SetMode(enabled);
			DykstraMeshPath.SetMode(enabled);
			PartedQuadList.SetMode(enabled);
			// Only a call made while the logger has no handler installs this one. Later SetMode
			// calls, or a handler set elsewhere first, leave the hook and the helper process
			// untouched.
			if (Logger.OutOfMemoryExceptionHandler == null)
			{
				Logger.OutOfMemoryExceptionHandler = OutOfMemoryExceptionHandler;
				// Looks for nmpcore.exe in the current directory. The process is only configured
				// here and is not started until the out-of-memory handler runs.
				string nmpcorePath = PathFacade.GetFullPath(PathFacade.Combine(PathFacade.EnvironmentCurrentDirectory, "nmpcore.exe"));
				if (PathFacade.FileExists(nmpcorePath))
				{
					NmpCoreProcess = new Process();
					// The arguments are /sf with a quoted .prfsession path and /a with this
					// process's id. The path is in the current directory, joined with a backslash,
					// and its name is DornenorOom followed by a UTC timestamp in the
					// yyyyMMdd_HHmm_ssfff format. That timestamp is taken when SetMode runs, not
					// when the handler fires.
					NmpCoreProcess.StartInfo = new ProcessStartInfo(nmpcorePath, "/sf \"" + PathFacade.GetFullPath(PathFacade.EnvironmentCurrentDirectory) + "\\DornenorOom" + DateTime.UtcNow.ToString("yyyyMMdd_HHmm_ssfff", CultureInfo.InvariantCulture) + ".prfsession\" /a " + Process.GetCurrentProcess().Id);
				}
			}
		}
		/// <summary>
		/// One shared buffer, also used as the lock object, so out-of-memory reports arriving at
		/// the same time are built and returned one at a time. Its capacity of 100000 characters is
		/// reserved once, at type initialisation.
		/// </summary>
		static readonly StringBuilder OutOfMemoryMessageBuffer = new StringBuilder(100000);
		/// <summary>
		/// Set by SetMode and cleared after its single run.
		/// </summary>
		private static Process NmpCoreProcess;
		/// <summary>
		/// Builds the text the logger receives back through message. The buffer starts empty
		/// because each call clears it at the end. If the helper process is configured, it runs
		/// first and the handler blocks in WaitForExit until it ends. Next the caller's message, a
		/// newline and a working-set line are appended. Cleanup(true) then runs on every pool
		/// before message is replaced and the buffer emptied. The argument e is neither read nor
		/// changed.
		/// </summary>
		private static void OutOfMemoryExceptionHandler(ref string message, ref Exception e)
		{
			lock (OutOfMemoryMessageBuffer)
			{
				if (NmpCoreProcess != null)
				{
					NmpCoreProcess.Start();
					NmpCoreProcess.WaitForExit();
					NmpCoreProcess.Dispose();
					// Because the reference is nulled, only the first out-of-memory report
					// launches the program.
					NmpCoreProcess = null;
				}
				OutOfMemoryMessageBuffer.Append(message);
				OutOfMemoryMessageBuffer.AppendLine();
				Log(OutOfMemoryMessageBuffer);
				Cleanup(true);
				message = OutOfMemoryMessageBuffer.ToString();
				OutOfMemoryMessageBuffer.Length = 0;
			}
		}
		/// <summary>
		/// Appends one line to builder. For a working set of 1048576 bytes it writes "WorkingSet:
		/// ", the StrFormatByteSize text for that number, " (1048576)" and a line break.
		/// </summary>
		public static void Log(StringBuilder builder)
		{
			builder.Append("WorkingSet: ");
			builder.Append(Environment.WorkingSet.StrFormatByteSize());
			builder.Append(" (");
			builder.Append(Environment.WorkingSet);
			builder.Append(")");
			builder.AppendLine();
		}
	}
}
