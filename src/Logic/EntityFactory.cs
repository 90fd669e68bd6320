/*
 * Maps kind strings to entity logic and painter builders, both loaded through Loader in
 * Initialize, which must run before anything is built. BuildLogic throws for an unknown kind or a
 * builder that returns disposed logic. BuildPainter logs such failures and retries with
 * "dornenor.entity.DummyPainter".
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Logic
{
	public sealed class EntityFactory
	{
		private readonly Dictionary<string, IEntityLogicBuilder> _logicBuilders =
			new Dictionary<string, IEntityLogicBuilder>();

		private readonly Dictionary<string, IEntityPainterBuilder> _painterBuilders =
			new Dictionary<string, IEntityPainterBuilder>();


		public EntityLogic BuildLogic(string entityType, Entity entity, bool server)
		{
			IEntityLogicBuilder logicBuilder;
			if (!this._logicBuilders.TryGetValue(entityType, out logicBuilder))
			{
				throw new Exception("Entity logic builder not found: " + entityType);
			}
			var logic = logicBuilder.Instance(entity, server);
			if (logic.IsDisposed)
			{
				throw new ObjectDisposedException(entityType);
			}
			return logic;
		}

		public EntityPainter BuildPainter(string entityType)
		{
			try {
				IEntityPainterBuilder builder;
				if (!this._painterBuilders.TryGetValue(entityType, out builder))
				{
					throw new Exception("entity painter builder not found: " + entityType);
				}
				var painter = builder.Instance();
				if (painter.IsDisposed)
				{
					throw new ObjectDisposedException(entityType);
				}
				return painter;
			}
			catch(Exception e) {
				Logger.LogException("Failed to load entitypainter: " + entityType, e);
				return this.BuildPainter("dornenor.entity.DummyPainter");
			}
		}

		public void Initialize()
		{
			// Clearing first makes a repeat call rebuild both maps from scratch. Duplicate kinds
			// throw, and an empty map of either kind throws after loading.
			this._logicBuilders.Clear();
			this._painterBuilders.Clear();
			// Logic builders are enumerated as IEntityLogicBuilder2 and stored under their base
			// interface.
			foreach (var builder in Loader.Instance<IEntityLogicBuilder2>())
			{
				if (this._logicBuilders.ContainsKey(builder.Kind))
				{
					throw new Exception("Duplicate IEntityLogicBuilder found with kind: " + builder.Kind);
				}
				this._logicBuilders.Add(builder.Kind, builder);
				builder.Load();
			}
			foreach (var builder in Loader.Instance<IEntityPainterBuilder>())
			{
				if (this._painterBuilders.ContainsKey(builder.Kind))
				{
					throw new Exception("Duplicate IEntityPainterBuilder found with kind: " + builder.Kind);
				}
				this._painterBuilders.Add(builder.Kind, builder);
				builder.Load();
			}
			if (this._logicBuilders.Count <= 0)
			{
				throw new Exception("Failed to load any Logic Builders.");
			}
			if (this._painterBuilders.Count <= 0)
			{
				throw new Exception("Failed to load any Logic Painters.");
			}
		}

		/// <summary>
		/// Throws for an unknown kind. A builder that is not IEntityLogicBuilder2 counts as not
		/// tile-bound.
		/// </summary>
		public bool IsBoundToTileLocation(string entityType)
		{
			IEntityLogicBuilder logicBuilder;
			if (!this._logicBuilders.TryGetValue(entityType, out logicBuilder))
			{
				throw new Exception("Entity logic builder not found: " + entityType);
			}
			var t2Builder = logicBuilder as IEntityLogicBuilder2;
			if (t2Builder == null)
			{
				return false;
			}
			return t2Builder.IsTileStateEntityKind();
		}
	}
}
