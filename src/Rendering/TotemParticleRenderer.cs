/*
 * Outlines a box of blocks with yellow particles. Init stores one particle template and a position
 * for every block along the twelve edges of the box around a centre, and Render emits a fresh
 * particle at each stored position once per emit period. The positions are split into three lists
 * by edge direction, so each list's particles get velocity and position jitter stretched along its
 * own axis. Render emits nothing until Init fills the lists, and Cleanup empties them and resets
 * the timer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Particles;

namespace Dornenor.Rendering {
	public class TotemParticleRenderer {
		/// <summary>
		/// Timestep of the last burst, or Timestep.Null to emit on the next Render.
		/// </summary>
		private Timestep _prevStep = Timestep.Null;
		/// <summary>
		/// Each entry pairs a copy of the particle template with a block-centre position on one
		/// edge. The X list holds edges along X, the Y list vertical edges, and the Z list edges
		/// along Z.
		/// </summary>
		private readonly List<Pair<Particle, Vector3F>> _xParticles = new List<Pair<Particle, Vector3F>>();
		private readonly List<Pair<Particle, Vector3F>> _yParticles = new List<Pair<Particle, Vector3F>>();
		private readonly List<Pair<Particle, Vector3F>> _zParticles = new List<Pair<Particle, Vector3F>>();
		/// <summary>
		/// Smallest timestep gap between two bursts.
		/// </summary>
		private const long ParticleEmitPeriod = 200000L;

		public void Init(Vector3I scanCentre, Vector3I region) {
			_xParticles.Clear();
			_yParticles.Clear();
			_zParticles.Clear();
			_prevStep = Timestep.Null;

			// The box reaches region blocks each way from the centre, so each edge covers 2 *
			// region + 1 blocks. Region (1, 2, 1) gives edges of 3, 5 and 3 blocks, four edges per
			// axis, and 44 particles per burst. Corner blocks appear once in each of the three
			// lists.
			var max = scanCentre + region;
			var min = scanCentre - region;
			var yLength = region.Y * 2 + 1;
			var xLength = region.X * 2 + 1;
			var zLength = region.Z * 2 + 1;

			// Particle is written field by field after default, so it is a value type. Each Pair
			// stores its own copy, and Render changes only local copies.
			Particle particle = default(Particle);
			particle.LiveDuration = 1.5f;
			particle.MoveDuration = 1.5f;
			particle.Acceleration = Vector3F.Zero;
			particle.VelocityStretch = 0.0f;
			particle.InitialAngle = Vector3F.Zero;
			particle.Color = ColorMath.FromLinearVec3ToSrgbColor(ColorMath.FromSrgbColorToLinearVec3(Color.Yellow));

			// + Y
			_yParticles.Capacity = yLength * 4;
			// Walks down from the top corner at max. The other three vertical edges are the same
			// column moved by 2 * region along X, Z or both, which lands them on the min faces.
			// Adding 0.5 puts each position at a block centre.
			for (var i = 0; i < yLength; i++) {
				var firstPosition = new Vector3F(max.X + 0.5f, max.Y + 0.5f - i, max.Z + 0.5f);
				var secondPosition = firstPosition - new Vector3F(region.X * 2, 0.0f, 0.0f);
				var thirdPosition = firstPosition - new Vector3F(0.0f, 0.0f, region.Z * 2);
				var fourthPosition = thirdPosition - new Vector3F(region.X * 2, 0.0f, 0.0f);
				_yParticles.Add(new Pair<Particle, Vector3F>(particle, firstPosition));
				_yParticles.Add(new Pair<Particle, Vector3F>(particle, secondPosition));
				_yParticles.Add(new Pair<Particle, Vector3F>(particle, thirdPosition));
				_yParticles.Add(new Pair<Particle, Vector3F>(particle, fourthPosition));
			}

			// + X
			_xParticles.Capacity = xLength * 4;
			// Walks up from min along X; the other three edges are this row moved by 2 * region
			// along Z, Y or both.
			for (var i = 0; i < xLength; i++) {
				var firstPosition = new Vector3F(min.X + 0.5f + i, min.Y + 0.5f, min.Z + 0.5f);
				var secondPosition = firstPosition + new Vector3F(0.0f, 0.0f, region.Z * 2);
				var thirdPosition = firstPosition + new Vector3F(0.0f, region.Y * 2, 0.0f);
				var fourthPosition = secondPosition + new Vector3F(0.0f, region.Y * 2, 0.0f);
				_xParticles.Add(new Pair<Particle, Vector3F>(particle, firstPosition));
				_xParticles.Add(new Pair<Particle, Vector3F>(particle, secondPosition));
				_xParticles.Add(new Pair<Particle, Vector3F>(particle, thirdPosition));
				_xParticles.Add(new Pair<Particle, Vector3F>(particle, fourthPosition));
			}

			// + Z
			_zParticles.Capacity = zLength * 4;
			for (var i = 0; i < zLength; i++) {
				var firstPosition = new Vector3F(min.X + 0.5f, min.Y + 0.5f, min.Z + 0.5f + i);
				var secondPosition = firstPosition + new Vector3F(region.X * 2, 0.0f, 0.0f);
				var thirdPosition = firstPosition + new Vector3F(0.0f, region.Y * 2, 0.0f);
				var fourthPosition = secondPosition + new Vector3F(0.0f, region.Y * 2, 0.0f);
				_zParticles.Add(new Pair<Particle, Vector3F>(particle, firstPosition));
				_zParticles.Add(new Pair<Particle, Vector3F>(particle, secondPosition));
				_zParticles.Add(new Pair<Particle, Vector3F>(particle, thirdPosition));
				_zParticles.Add(new Pair<Particle, Vector3F>(particle, fourthPosition));
			}
		}

		public void Render(Timestep renderTimestep) {
			// After Init or Cleanup the timer is set one period back, so the first Render emits at
			// once. Later bursts need a full period: a burst at 1000000 allows the next at 1200000
			// or later.
			if (_prevStep.IsNull()) _prevStep = renderTimestep - ParticleEmitPeriod;
			if (renderTimestep < _prevStep + ParticleEmitPeriod) return;
			_prevStep = renderTimestep;

			// x Particles
			for (var i = 0; i < _xParticles.Count; i++) {
				var particle = _xParticles[i].A;
				var position = _xParticles[i].B;
				var randomSphereVelocity = GameContext.RandomSource.NextVector3FInSphere();
				var randomSpherePosition = GameContext.RandomSource.NextVector3FInSphere();

				// Velocity and placement jitter are large along X and small across it, which keeps
				// each burst spread along its edge. The scale is 1 plus up to 0.3 either way, held
				// at least ParticleMinScale.
				particle.InitialVelocity = new Vector3F(0.5f, 0.01f, 0.01f) * randomSphereVelocity;
				// The stored position is offset by the particle manager's PositionOriginDelta for
				// the zero vector before the jitter is added.
				particle.InitialPosition = ClientContext.ParticleManager.PositionOriginDelta(Vector3D.Zero) + position + new Vector3F(0.5f, 0.1f, 0.1f) * randomSpherePosition;
				particle.AngularVelocity = GameContext.RandomSource.NextVector3F() * (float)Math.PI * 0.5f;
				particle.Scale = Math.Max(Math.Abs(1.0f + GameContext.RandomSource.NextFloat(-1.0f, 1.0f) * 0.3f), Constants.ParticleMinScale);
				// Every particle of one burst gets the manager's time code for this render step,
				// so all of them share a start time as well as the template's durations.
				particle.StartTime = ClientContext.ParticleManager.TimeCode(renderTimestep);
				ClientContext.ParticleManager.Register(particle, false);
			}

			// y Particles
			for (var i = 0; i < _yParticles.Count; i++) {
				var particle = _yParticles[i].A;
				var position = _yParticles[i].B;
				var randomSphereVelocity = GameContext.RandomSource.NextVector3FInSphere();
				var randomSpherePosition = GameContext.RandomSource.NextVector3FInSphere();

				particle.InitialVelocity = new Vector3F(0.01f, 0.5f, 0.01f) * randomSphereVelocity;
				particle.InitialPosition = ClientContext.ParticleManager.PositionOriginDelta(Vector3D.Zero) + position + new Vector3F(0.1f, 0.5f, 0.1f) * randomSpherePosition;
				particle.AngularVelocity = GameContext.RandomSource.NextVector3F() * (float)Math.PI * 0.5f;
				particle.Scale = Math.Max(Math.Abs(1.0f + GameContext.RandomSource.NextFloat(-1.0f, 1.0f) * 0.3f), Constants.ParticleMinScale);
				particle.StartTime = ClientContext.ParticleManager.TimeCode(renderTimestep);
				ClientContext.ParticleManager.Register(particle, false);
			}

			// z Particles
			for (var i = 0; i < _zParticles.Count; i++) {
				var particle = _zParticles[i].A;
				var position = _zParticles[i].B;
				var randomSphereVelocity = GameContext.RandomSource.NextVector3FInSphere();
				var randomSpherePosition = GameContext.RandomSource.NextVector3FInSphere();

				particle.InitialVelocity = new Vector3F(0.01f, 0.01f, 0.5f) * randomSphereVelocity;
				particle.InitialPosition = ClientContext.ParticleManager.PositionOriginDelta(Vector3D.Zero) + position + new Vector3F(0.1f, 0.01f, 0.5f) * randomSpherePosition;
				particle.AngularVelocity = GameContext.RandomSource.NextVector3F() * (float)Math.PI * 0.5f;
				particle.Scale = Math.Max(Math.Abs(1.0f + GameContext.RandomSource.NextFloat(-1.0f, 1.0f) * 0.3f), Constants.ParticleMinScale);
				particle.StartTime = ClientContext.ParticleManager.TimeCode(renderTimestep);
				ClientContext.ParticleManager.Register(particle, false);
			}
		}

		public void Cleanup() {
			_prevStep = Timestep.Null;
			_yParticles.Clear();
			_zParticles.Clear();
			_xParticles.Clear();
		}
	}
}
