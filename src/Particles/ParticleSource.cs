/*
 * Describes one particle emitter. Each time Render is called with a new timestep, it registers the
 * particles due since the previous call with the client particle manager. Settings come from a
 * Blob config or the bool constructor and can be overridden by name through ValueSourceBind.
 * Render keeps its progress in _prevTimestep, _particlesFraction and _emitPeriod. Because this is
 * a mutable struct, that progress is kept only when methods are called on the stored instance
 * rather than on a copy.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Rendering;
using Dornenor.ValueSource;
using Color = Microsoft.Xna.Framework.Color;

namespace Dornenor.Particles
{
    public partial struct ParticleSource:IEquatable<ParticleSource>
    {
        public string Code;
        /// <summary>
        /// Time emitted so far, in the same units as dt; it is compared against EmitDuration to end
        /// emission.
        /// </summary>
        private float _emitPeriod;
        public float AngularVelocity;
        public Color Color;
        public Vector3F ColorSpread;
        public Vector3F EmitVelocity;
        public Vector3F EmitVelocitySpread;
        public Vector3F GravityFactor;
        public float LiveDuration;
        public Matrix4F Matrix;
        public Vector3D Offset;
        public float ParticlesPerSecond;
        public Vector3F Position;
        public Vector3F PositionSpread;
        public float Scale;
        public float ScaleSpread;
        public float EmitDuration;
        /// <summary>
        /// Carries the fractional particle count between calls so that low rates still emit across
        /// several frames.
        /// </summary>
        private float _particlesFraction;
        /// <summary>
        /// Null until the first Render, then the timestep of the last Render.
        /// </summary>
        private Timestep _prevTimestep;
        public bool InsideMasking;
        public float VelocityStretch;
        public float PositionRotation;
        public float Emissive;

        public ParticleSource(bool gravity)
        {
            Code = "";
            GravityFactor = gravity ?
                Vector3F.Down :
                Vector3F.Zero;
            AngularVelocity = 0.0f;
            Color = default(Color);
            ColorSpread = default(Vector3F);
            EmitVelocity = default(Vector3F);
            EmitVelocitySpread = default(Vector3F);
            LiveDuration = 0.0f;
            ParticlesPerSecond = 0.0f;
            Offset = Vector3D.Zero;
            Position = Vector3F.Zero;
            PositionSpread = Vector3F.Zero;
            Scale = 0.0f;
            ScaleSpread = 0.0f;
            EmitDuration = 0.0f;
            _particlesFraction = 0.0f;
            _prevTimestep = default(Timestep);
            Matrix = Matrix4F.Identity;
            _emitPeriod = 0.0f;
            InsideMasking = false;
            VelocityStretch = 0.0f;
            Emissive = 0.0f;
            PositionRotation = 0.0f;
        }

        public ParticleSource(Blob config)
        {
            _particlesFraction = 0.0f;
            _prevTimestep = default(Timestep);
            _emitPeriod = 0.0f;
            Matrix = Matrix4F.Identity;
            Offset = Vector3D.Zero;
            // Code, emitDuration, insideMasking, velocityStretch, positionRotation and emissive
            // are read with defaults; Matrix and Offset are not read from config.
            Code = config.GetString("code", "");
            GravityFactor = config.GetBlob("gravityFactor").GetVector3F();
            AngularVelocity = (float)config.GetDouble("angularVelocity");
            Color = ColorMath.ParseString(config.GetString("color"));
            ColorSpread = config.GetBlob("colorSpread").GetVector3F();
            EmitVelocity = config.GetBlob("emitVelocity").GetVector3F();
            EmitVelocitySpread = config.GetBlob("emitVelocitySpread").GetVector3F();
            LiveDuration = (float)config.GetDouble("liveDuration");
            ParticlesPerSecond = (float)config.GetDouble("particlesPerSecond");
            Position = config.GetBlob("position").GetVector3F();
            PositionSpread = config.GetBlob("positionSpread").GetVector3F();
            Scale = (float)config.GetDouble("scale");
            ScaleSpread = (float)config.GetDouble("scaleSpread");
            EmitDuration = (float)config.GetDouble("emitDuration", 0);
            InsideMasking = config.GetBool("insideMasking", false);
            VelocityStretch = (float)config.GetDouble("velocityStretch", 0);
            PositionRotation = (float)config.GetDouble("positionRotation", 0);
            Emissive = (float)config.GetDouble("emissive", 0);
        }

        public bool Completed()
        {
            // An EmitDuration of 0 means Render emits without end, so there is no completion to
            // report and this throws.
            if (EmitDuration == 0.0f)
            {
                throw new Exception("Effect " + Code + " is not configured with an EmitDuration but used in a completable context.");
            }
            return this.EmitDuration <= _emitPeriod;
        }

        public void Render(Timestep step, RenderMode renderMode)
        {
            if (renderMode != RenderMode.Normal)
            {
                throw new Exception();
            }
            // Once the emit period reaches a non-zero EmitDuration, nothing more is emitted and
            // the progress fields stop changing.
            if (this.EmitDuration != 0.0f && this.EmitDuration <= this._emitPeriod)
            {
                return;
            }
            if (_prevTimestep.IsNull())
            {
                // On the first call the previous step is set one interval back, so dt is one
                // TimestepInterval rather than the whole time since zero.
                _prevTimestep = step - Constants.TimestepInterval;
            }
            var states = ClientContext.ParticleManager;
            var prevTimeCode = states.TimeCode(this._prevTimestep);
            var timeCode = states.TimeCode(step);
            // The step difference is divided by 1,000,000 and then treated as seconds against
            // ParticlesPerSecond.
            var dt = (float)((step - this._prevTimestep) / 1000000.0);
            if (this.EmitDuration > 0.0f)
            {
                // The last call before the end is shortened to the time left, so _emitPeriod lands
                // exactly on EmitDuration.
                if (dt > this.EmitDuration - this._emitPeriod)
                {
                    dt = this.EmitDuration - this._emitPeriod;
                }
            }
            this._emitPeriod += dt;
            // The cap comes after _emitPeriod is advanced, so a long frame still counts fully
            // toward the duration but emits at most 0.1 s worth of particles. At 50 per second, a
            // 0.5 s gap yields about 5 particles, not 25.
            if (dt > 0.1f)
            {
                dt = 0.1f;
            }
            var particleStepCurrent = this._particlesFraction + dt * this.ParticlesPerSecond;
            if (particleStepCurrent < 0.0f)
            {
                particleStepCurrent = 0.0f;
            }
            this._prevTimestep = step;
            var prototype = new Particle
            {
                LiveDuration = LiveDuration,
                MoveDuration = LiveDuration,
                Acceleration = GravityFactor * (float)Constants.Gravity.Length(),
                VelocityStretch = VelocityStretch,
                Emissive = Emissive
            };
            var deterministicRandom = GameContext.RandomSource;
            // Emits while more than one particle is owed and carries the rest. Example: fraction
            // 0.4, rate 100 and dt 0.016 give 2.0, so one particle is emitted and 1.0 is carried
            // to the next call.
            while (particleStepCurrent > 1.0f)
            {
                // Spreads start times across the span between the two steps so that a batch does
                // not appear all at once.
                prototype.StartTime = deterministicRandom.NextFloat(prevTimeCode, timeCode);
                particleStepCurrent -= 1.0f;
                var position = deterministicRandom.NextVector3FInSphere();
                var yr = Matrix4F.CreateRotationY(PositionRotation);
                // The sphere sample is scaled by PositionSpread and added to Position, then
                // rotated about Y by PositionRotation, then transformed by Matrix, and finally
                // offset by the manager's delta for Offset.
                prototype.InitialPosition = states.PositionOriginDelta(Offset) + Vector3F.Transform(Vector3F.Transform(this.Position + this.PositionSpread * position, ref yr), ref Matrix);
                var velocity = deterministicRandom.NextVector3FInSphere();
                prototype.InitialVelocity = Vector3F.TransformZeroW(EmitVelocity + (EmitVelocitySpread * velocity), ref this.Matrix);
                prototype.InitialAngle = deterministicRandom.NextVector3F()*Constants.Radiant180;
                prototype.AngularVelocity = deterministicRandom.NextVector3F()*Constants.Radiant180*AngularVelocity;

                // Scale varies by up to ScaleSpread either way; taking the absolute value and then
                // the max keeps it at least ParticleMinScale. Example: Scale 0.5, ScaleSpread 1.0
                // and a draw of -1 give |-0.5| = 0.5.
                prototype.Scale = Math.Max(Math.Abs(this.Scale + deterministicRandom.NextFloat(-1.0f, 1.0f) * this.ScaleSpread), Constants.ParticleMinScale);
                // The colour spread is added in linear space and clamped to 0..1 per channel
                // before converting back to sRGB.
                prototype.Color = ColorMath.FromLinearVec3ToSrgbColor((ColorMath.FromSrgbColorToLinearVec3(Color) + deterministicRandom.NextVector3F() * ColorSpread).Clamp(Vector3F.Zero, Vector3F.One));
                states.Register(prototype, InsideMasking);

            }
            this._particlesFraction = particleStepCurrent;
            return;
        }

        private static Vector3F ValueSourceReadVec3(string group, string key, Vector3F vec3)
        {
            Vector3F result;
            // Keys are the base name with .x, .y and .z appended, and each read passes in the
            // current component.
            result.X = (float) ValueContainer.Read(group, key+ ".x", vec3.X);
            result.Y = (float) ValueContainer.Read(group, key+ ".y", vec3.Y);
            result.Z = (float) ValueContainer.Read(group, key+ ".z", vec3.Z);
            return result;
        }

        /// <summary>
        /// Each setting is re-read by group and name with its current value passed in, and the
        /// colour channels are read with 0..255 bounds. Code, Offset, Matrix, InsideMasking,
        /// PositionRotation and Emissive are not bound here.
        /// </summary>
        public void ValueSourceBind(string group)
        {
            this.GravityFactor = ValueSourceReadVec3(group, "GravityFactor", this.GravityFactor);
            this.AngularVelocity = (float) ValueContainer.Read(group, "AngularVelocity", this.AngularVelocity);
            this.LiveDuration = (float) ValueContainer.Read(group, "LiveDuration", this.LiveDuration);
            this.ParticlesPerSecond = (float) ValueContainer.Read(group, "ParticlesPerSecond", this.ParticlesPerSecond);
            this.Scale = (float) ValueContainer.Read(group, "Scale", this.Scale);
            this.ScaleSpread = (float) ValueContainer.Read(group, "ScaleSpread", this.ScaleSpread);
            this.ColorSpread = ValueSourceReadVec3(group, "ColorSpread", this.ColorSpread);
            this.EmitVelocity = ValueSourceReadVec3(group, "EmitVelocity", this.EmitVelocity);
            this.EmitVelocitySpread = ValueSourceReadVec3(group, "EmitVelocitySpread", this.EmitVelocitySpread);
            this.Position = ValueSourceReadVec3(group, "Position", this.Position);
            this.PositionSpread = ValueSourceReadVec3(group, "PositionSpread", this.PositionSpread);
            this.EmitDuration = (float) ValueContainer.Read(group, "EmitDuration", this.EmitDuration);
            this.Color.A = (byte) ValueContainer.Read(group, "Color.A", this.Color.A, 0, 255);
            this.Color.R = (byte) ValueContainer.Read(group, "Color.R", this.Color.R, 0, 255);
            this.Color.G = (byte) ValueContainer.Read(group, "Color.G", this.Color.G, 0, 255);
            this.Color.B = (byte) ValueContainer.Read(group, "Color.B", this.Color.B, 0, 255);
            this.VelocityStretch = (float)ValueContainer.Read(group, "VelocityStretch", this.VelocityStretch);
        }
    }
}
