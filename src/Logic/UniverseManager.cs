/*
 * Wraps a lazily created Universe and feeds it simulation steps and buffered packets. Callers
 * bracket each step with StepStart and StepFinish, which queue it, while AddHistory queues
 * incoming packets. Update creates the universe when the first step is pending, replays the queued
 * packets and steps in order, and on the client advances a separate render clock and drives the
 * renderer. Most other members forward to the universe and, unless they check first, expect Update
 * to have created it.
 */
using Plukit.Base;
using static Dornenor.Allocator;
using Dornenor.Behavior;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Lod;
using Dornenor.Server;
using Dornenor.Trace;
using System;
using System.Collections.Generic;

namespace Dornenor.Logic
{
	public sealed class UniverseManager
	{
		/// <summary>
		/// Null until Update sees the first queued step, and null again after Dispose.
		/// </summary>
		private Universe _universe;
		/// <summary>
		/// Step most recently passed to StepStart; StepFinish queues it and StepHorizon reports it.
		/// </summary>
		private Timestep _nextStep;
		/// <summary>
		/// Client render clock, kept one interval past the last step handed to RenderUpdate.
		/// </summary>
		private Timestep _renderStep;
		private readonly Queue<Timestep> _steps = new Queue<Timestep>();
		/// <summary>
		/// Packets wait here until the next step is applied; a null entry marks where one step's
		/// batch ends.
		/// </summary>
		private readonly Queue<DataPacket> _history = new Queue<DataPacket>();

		/// <summary>
		/// Applied to the universe only when it has a value, right after creation.
		/// </summary>
		private readonly bool? _startInCreative;
		private readonly string _serverName;
		private readonly bool? _localServer;
		private readonly string _dornenorNetAddress;
		private readonly bool _isPlayWithFriends;
		private bool _disposed;

		public WorldManager WorldManager;

		public UniverseManager(bool server, WorldManager worldManager, bool? startInCreative = null, string serverName = null, bool? localServer = null, string dornenorNetAddress = null, bool isPlayWithFriends = false)
		{
			this.Server = server;
			this.WorldManager = worldManager;
			this._startInCreative = startInCreative;
			this._serverName = serverName;
			this._localServer = localServer;
			this._dornenorNetAddress = dornenorNetAddress;
			this._isPlayWithFriends = isPlayWithFriends;
		}

		/// <summary>
		/// Releases the universe; afterwards CreateEntityId sees the disposed flag and throws.
		/// </summary>
		public void Dispose()
		{
			if (this._universe != null)
			{
				this._universe.Dispose();
				this._universe = null;
			}
			this._disposed = true;
		}

		public bool Server
		{
			get;
			private set;
		}

		public bool RubberBanding
		{
			get;
			private set;
		}

		public void AddHistory(DataPacket packet)
		{
			this._history.Enqueue(packet);
		}

		public void Update(Timestep timestep, EntityId controlledEntityId, AvatarController avatarController)
		{
			using (new TraceScope(TraceKeys.UniverseManager_Update))
			{
				bool universeMissing;
				using (new TraceScope(TraceKeys.UniverseManager_Update_Universe))
				{
					bool stepApplied;
					// With no universe and no queued step there is nothing to do, and no universe
					// is created yet.
					universeMissing = this._universe == null && this._steps.Empty<Timestep>();
					if (!universeMissing)
					{
						if (this._universe == null && !this._steps.Empty<Timestep>())
						{
							// The universe is created from the first pending step, and the render
							// clock starts at that step.
							this._universe = new Universe(this.Server, this.WorldManager, this._serverName, this._localServer, this._dornenorNetAddress, this._isPlayWithFriends);
							if (this._startInCreative.HasValue)
							{
								this._universe.SetCreativeMode((bool)this._startInCreative);
							}
							this._renderStep = this._steps.Peek();
						}
						stepApplied = false;
						while (!this._steps.Empty<Timestep>())
						{
							Timestep step = this._steps.Peek();
							this._steps.Dequeue();
							// The null sentinel goes behind every packet queued so far, so this
							// step receives exactly those packets; later steps in the same call
							// find only their own sentinel and receive none.
							this._history.Enqueue(null);
							for (;;)
							{
								DataPacket dataPacket = this._history.Dequeue();
								if (dataPacket == null)
								{
									break;
								}
								this._universe.EnquePacket(dataPacket);
							}
							// Steps are applied in the order StepFinish queued them; on the client
							// each is followed by ClientUpdate.
							this._universe.Update(step);
							if (!this.Server)
							{
								this._universe.ClientUpdate(step, avatarController);
								stepApplied = true;
							}
						}
						// ClientPostUpdate runs once per call with the frame timestep, not once
						// per step, and only if a step was applied.
						if (!this.Server && stepApplied)
						{
							this._universe.ClientPostUpdate(timestep, avatarController);
						}
					}
				}
				if (!universeMissing)
				{
					this._universe.FlagControlledEntity(controlledEntityId);
				}
				if (!this.Server)
				{
				    if (this._universe != null)
				    {
				        // If the render clock lags by more than RenderUpdateMaxInterval, it jumps
				        // to the current timestep instead of catching up tick by tick.
				        if (this._renderStep < timestep - Constants.RenderUpdateMaxInterval)
				        {
				            Logger.WriteLine("RenderUpdate running behind.");
				            this._renderStep = timestep;
				        }
				        if (this._renderStep <= timestep)
				        {
				            int ticks = 0;
				            // Advances in TimestepInterval increments until past timestep; e.g.
				            // renderStep 100, interval 10 and timestep 125 give 110, 120, 130 with
				            // ticks 3, and RenderUpdate receives 120, the last step not after
				            // timestep.
				            while (this._renderStep <= timestep)
				            {
				                this._renderStep += Constants.TimestepInterval;
				                ticks++;
				            }
				            this._universe.RenderUpdate(this._renderStep - Constants.TimestepInterval, avatarController, ticks);
				        }
				    }
				    // The renderer is updated on every client call, even while the universe is
				    // still null.
				    ClientContext.UniverseRenderer.Update(timestep, this._universe, avatarController);
				}
			}
		}

		public void StepStart(Timestep step)
		{
			// A step earlier than the previous one throws under a debugger; otherwise it is logged
			// and accepted anyway. The first call skips the check because _nextStep is still null.
			if (step < this._nextStep && !this._nextStep.IsNull())
			{
				if (Debug.IsDebuggerAttached)
				{
					throw new Exception("Universe going back in time.. step: " + step + " nextStep: " + this._nextStep);
				}
				Logger.WriteLine("Universe going back in time.. step: " + step + " nextStep: " + this._nextStep);
			}
			this._nextStep = step;
		}

		public void StepFinish()
		{
			// Queues the step opened by the last StepStart for the next Update; calling this twice
			// queues it twice.
			this._steps.Enqueue(this._nextStep);
		}

		/// <summary>
		/// Only valid on the server, before Dispose, and after Update has created the universe.
		/// </summary>
		public EntityId CreateEntityId()
		{
			if (!this.Server)
			{
				throw new InvalidOperationException();
			}
			if (this._disposed)
			{
				throw new ObjectDisposedException("UniverseManager");
			}
			if (this._universe == null)
			{
				throw new NullReferenceException("_universe");
			}
			return this._universe.AllocateNewEntityId();
		}

		public Timestep StepHorizon()
		{
			return this._nextStep;
		}

		public void Draw(NotNull<DeviceContext> graphics, ref Matrix4F matrix, Timestep renderTimestep, Heading cameraheading, AvatarController avatarController, LodClient lodClient)
		{
			if (this.Server)
			{
				throw new Exception("Cannot draw on the Server");
			}
			// Hands the universe, the RubberBanding flag and the render timestep to the renderer.
			ClientContext.UniverseRenderer.Draw((DeviceContext)graphics, ref matrix, this._universe, this.RubberBanding, cameraheading, avatarController, renderTimestep, lodClient);
		}

		public void SendPackets(List<ClientViewport> viewports)
		{
			// Before the universe exists there is nothing to send.
			if (this._universe == null)
			{
				return;
			}
			this._universe.SendPackets(viewports);
		}

		/// <summary>
		/// Unlike SendPackets, this and most members below forward without checking that the
		/// universe exists.
		/// </summary>
		public bool TryGetEntity(EntityId id, out Entity entity)
		{
			return this._universe.TryGetEntity(id, out entity);
		}

		public EntityUniverseFacade Facade()
		{
			return this._universe;
		}

		public void SendSetupPackets(ClientServerConnection connection)
		{
			this._universe.UnPauseGame();
			Blob blob = this._universe.GetCurrentUniverseSettings();
			// The settings blob is released only after SendPacket has been given it.
			connection.SendPacket(DataPacketAllocator.Allocate().Initialize(DataPacketKind.UniverseSettingsUpdate, null, blob, true));
			Blob.Deallocate(ref blob);
		}

		public IDirectorUniverseFacade DirectorFacade(ServerMainLoop serverMainLoop)
		{
			return new DirectorUniverseFacade(this._universe, serverMainLoop);
		}

		public bool AvatarAvailable()
		{
			// Callers should check this before AvatarIsNewToWorld, AvatarHasSeenCharGen and
			// Avatar, which use the universe without checking, the first two also reading the
			// local avatar directly.
			return this._universe != null && this._universe.LocalAvatar() != null;
		}

		public bool AvatarIsNewToWorld()
		{
			return this._universe.LocalAvatar().PlayerEntityLogic.IsNewToServer;
		}

		public bool AvatarHasSeenCharGen()
		{
			return this._universe.LocalAvatar().PlayerEntityLogic.HasSeenCharGen;
		}

		public Entity Avatar()
		{
			return this._universe.LocalAvatar();
		}

		public void UpdateAvatar(Timestep timestep, AvatarController avatarController, bool catchUpTick)
		{
			if (!this.AvatarAvailable())
			{
				return;
			}
			this._universe.UpdateAvatar(timestep, avatarController, catchUpTick);
		}

		public void PrepareAvatarStateUpdate(EntityId entityId, Blob avatarState)
		{
			this._universe.PrepareAvatarStateUpdate(entityId, avatarState);
		}

		public void HandleAvatarStateUpdate(EntityId entityId, Blob avatarState, DataPacket packet)
		{
			this._universe.HandleAvatarStateUpdate(entityId, avatarState, packet);
		}

		public bool TryGetAndAssignPlayerData(string uid, string username, out Blob data)
		{
			return this._universe.TryGetAndAssignPlayerData(uid, username, out data);
		}

		public void RegisterPlayerForMail(string uid, string username)
		{
			this._universe.RegisterPlayerForMail(uid, username);
		}

		public void CountMailForPlayer(string uid, out int count, out int unread)
		{
			this._universe.CountMailForPlayer(uid, out count, out unread);
		}

		public void UnloadEntityPainters()
		{
			if (this._universe == null)
			{
				return;
			}
			this._universe.UnloadEntityPainters();
		}

		public bool IsInitialized()
		{
			return this._universe != null;
		}
	}
}
