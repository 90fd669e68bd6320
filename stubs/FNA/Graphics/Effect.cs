// Stand-in for FNA's Microsoft.Xna.Framework.Graphics Effect, EffectParameter, EffectTechnique,
// EffectPass and their collections. No shader compiler or driver is behind it, so the compiled
// effect code is kept but not read: a technique or parameter comes into being the first time it
// is asked for by name, and every parameter keeps the value last set on it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics {
    public class Effect : GraphicsResource {
        private EffectTechnique currentTechnique;

        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode) {
            if (graphicsDevice == null) {
                throw new ArgumentNullException("graphicsDevice");
            }
            if (effectCode == null) {
                throw new ArgumentNullException("effectCode");
            }
            GraphicsDevice = graphicsDevice;
            EffectCode = (byte[])effectCode.Clone();
            Parameters = new EffectParameterCollection();
            Techniques = new EffectTechniqueCollection(this);
        }

        internal byte[] EffectCode { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }

        /// <summary>The technique set last; before any is set, the first one asked for.</summary>
        public EffectTechnique CurrentTechnique {
            // Techniques start empty, so this returns null until some technique has been asked for
            // by name. In FNA, the first technique of the compiled effect is current from
            // construction.
            get {
                if (currentTechnique == null && Techniques.Count > 0) {
                    currentTechnique = Techniques[0];
                }
                return currentTechnique;
            }
            set {
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                currentTechnique = value;
            }
        }

        protected internal virtual void OnApply() {
        }
    }

    public sealed class EffectTechnique {
        internal EffectTechnique(Effect effect, string name) {
            Name = name;
            Annotations = new EffectAnnotationCollection();
            // Every technique gets exactly one pass, named P0, whatever the effect code holds, so
            // a loop over Passes always runs once. In FNA, the passes and their names come from
            // the compiled effect.
            Passes = new EffectPassCollection(new[] { new EffectPass(effect, "P0") });
        }

        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }
        public EffectAnnotationCollection Annotations { get; private set; }
    }

    public sealed class EffectPass {
        private readonly Effect effect;

        internal EffectPass(Effect effect, string name) {
            this.effect = effect;
            Name = name;
            Annotations = new EffectAnnotationCollection();
        }

        public string Name { get; private set; }
        public EffectAnnotationCollection Annotations { get; private set; }

        /// <summary>Would upload the effect's state to the device; there is no device to upload to.</summary>
        public void Apply() {
            effect.AssertNotDisposed();
            effect.OnApply();
        }
    }

    public sealed class EffectAnnotationCollection : IEnumerable<EffectAnnotation> {

        /// <summary>
        /// This collection is always empty, unlike FNA, where annotations are read from the
        /// compiled effect.
        /// </summary>
        public IEnumerator<EffectAnnotation> GetEnumerator() {
            return ((IEnumerable<EffectAnnotation>)new EffectAnnotation[0]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public sealed class EffectAnnotation {
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass> {
        private readonly List<EffectPass> passes;

        internal EffectPassCollection(IEnumerable<EffectPass> passes) {
            this.passes = new List<EffectPass>(passes);
        }

        public List<EffectPass>.Enumerator GetEnumerator() {
            return passes.GetEnumerator();
        }

        IEnumerator<EffectPass> IEnumerable<EffectPass>.GetEnumerator() {
            return passes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return passes.GetEnumerator();
        }
    }

    public sealed class EffectTechniqueCollection : IEnumerable<EffectTechnique> {
        private readonly Effect effect;
        private readonly List<EffectTechnique> techniques = new List<EffectTechnique>();

        internal EffectTechniqueCollection(Effect effect) {
            this.effect = effect;
        }

        public int Count { get { return techniques.Count; } }

        public EffectTechnique this[int index] { get { return techniques[index]; } }

        /// <summary>The technique of that name, made on first request.</summary>
        public EffectTechnique this[string name] {
            get { return GetOrAdd(name); }
        }

        /// <summary>
        /// Any name succeeds, even one the effect code does not define. FNA returns null for a
        /// technique name the compiled effect lacks.
        /// </summary>
        internal EffectTechnique GetOrAdd(string name) {
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            EffectTechnique technique = techniques.Find(t => t.Name == name);
            if (technique == null) {
                technique = new EffectTechnique(effect, name);
                techniques.Add(technique);
            }
            return technique;
        }

        public IEnumerator<EffectTechnique> GetEnumerator() {
            return techniques.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return techniques.GetEnumerator();
        }
    }

    public sealed class EffectParameterCollection : IEnumerable<EffectParameter> {
        private readonly List<EffectParameter> parameters = new List<EffectParameter>();
        private readonly Dictionary<string, EffectParameter> byName = new Dictionary<string, EffectParameter>();

        internal EffectParameterCollection() {
        }

        /// <summary>The parameter of that name, made on first request.</summary>
        public EffectParameter this[string name] {
            get {
                if (name == null) {
                    throw new ArgumentNullException("name");
                }
                EffectParameter parameter;
                // An unknown name is added rather than refused, so a misspelt parameter silently
                // gets its own entry. FNA returns null for a name that is not in the compiled
                // effect.
                if (!byName.TryGetValue(name, out parameter)) {
                    parameter = new EffectParameter(name);
                    byName.Add(name, parameter);
                    parameters.Add(parameter);
                }
                return parameter;
            }
        }

        public IEnumerator<EffectParameter> GetEnumerator() {
            return parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return parameters.GetEnumerator();
        }
    }

    /// <summary>A named effect input holding the last value set on it.</summary>
    public sealed class EffectParameter {
        private object value;

        internal EffectParameter(string name) {
            Name = name;
            // The semantic is always empty here, while FNA reads it from the compiled effect.
            Semantic = string.Empty;
            Annotations = new EffectAnnotationCollection();
        }

        public string Name { get; private set; }
        public string Semantic { get; private set; }
        public EffectAnnotationCollection Annotations { get; private set; }

        public void SetValue(bool value) { this.value = value; }
        public void SetValue(float value) { this.value = value; }
        public void SetValue(Vector2 value) { this.value = value; }
        public void SetValue(Vector3 value) { this.value = value; }
        public void SetValue(Vector4 value) { this.value = value; }
        public void SetValue(Matrix value) { this.value = value; }
        public void SetValue(Texture value) { this.value = value; }
    }
}
