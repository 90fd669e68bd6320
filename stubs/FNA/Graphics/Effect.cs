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

        protected Effect(Effect cloneSource) {
            if (cloneSource == null) {
                throw new ArgumentNullException("cloneSource");
            }
            GraphicsDevice = cloneSource.GraphicsDevice;
            EffectCode = cloneSource.EffectCode;
            Parameters = cloneSource.Parameters.Clone();
            Techniques = new EffectTechniqueCollection(this);
            foreach (EffectTechnique technique in cloneSource.Techniques) {
                Techniques.GetOrAdd(technique.Name);
            }
            if (cloneSource.currentTechnique != null) {
                currentTechnique = Techniques[cloneSource.currentTechnique.Name];
            }
        }

        internal byte[] EffectCode { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }

        /// <summary>The technique set last; before any is set, the first one asked for.</summary>
        public EffectTechnique CurrentTechnique {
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

        public virtual Effect Clone() {
            return new Effect(this);
        }

        protected internal virtual void OnApply() {
        }
    }

    public sealed class EffectTechnique {
        internal EffectTechnique(Effect effect, string name) {
            Name = name;
            Annotations = new EffectAnnotationCollection();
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
        public int Count { get { return 0; } }

        public IEnumerator<EffectAnnotation> GetEnumerator() {
            return ((IEnumerable<EffectAnnotation>)new EffectAnnotation[0]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }

    public sealed class EffectAnnotation {
        private EffectAnnotation() {
        }

        public string Name { get; private set; }
    }

    public sealed class EffectPassCollection : IEnumerable<EffectPass> {
        private readonly List<EffectPass> passes;

        internal EffectPassCollection(IEnumerable<EffectPass> passes) {
            this.passes = new List<EffectPass>(passes);
        }

        public int Count { get { return passes.Count; } }

        public EffectPass this[int index] { get { return passes[index]; } }

        public EffectPass this[string name] {
            get { return passes.Find(p => p.Name == name); }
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

        public int Count { get { return parameters.Count; } }

        public EffectParameter this[int index] { get { return parameters[index]; } }

        /// <summary>The parameter of that name, made on first request.</summary>
        public EffectParameter this[string name] {
            get {
                if (name == null) {
                    throw new ArgumentNullException("name");
                }
                EffectParameter parameter;
                if (!byName.TryGetValue(name, out parameter)) {
                    parameter = new EffectParameter(name);
                    byName.Add(name, parameter);
                    parameters.Add(parameter);
                }
                return parameter;
            }
        }

        internal EffectParameterCollection Clone() {
            EffectParameterCollection result = new EffectParameterCollection();
            foreach (EffectParameter parameter in parameters) {
                EffectParameter copy = parameter.Clone();
                result.byName.Add(copy.Name, copy);
                result.parameters.Add(copy);
            }
            return result;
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
            Semantic = string.Empty;
            Annotations = new EffectAnnotationCollection();
        }

        public string Name { get; private set; }
        public string Semantic { get; private set; }
        public EffectAnnotationCollection Annotations { get; private set; }

        /// <summary>Class and type follow the value last set; Void and Object before any.</summary>
        public EffectParameterClass ParameterClass {
            get {
                if (value is bool || value is int || value is float || value is float[] || value is int[] || value is bool[]) {
                    return EffectParameterClass.Scalar;
                }
                if (value is Vector2 || value is Vector3 || value is Vector4 || value is Vector2[] || value is Vector3[] || value is Vector4[]) {
                    return EffectParameterClass.Vector;
                }
                if (value is Matrix || value is Matrix[]) {
                    return EffectParameterClass.Matrix;
                }
                return EffectParameterClass.Object;
            }
        }

        public EffectParameterType ParameterType {
            get {
                if (value is bool || value is bool[]) {
                    return EffectParameterType.Bool;
                }
                if (value is int || value is int[]) {
                    return EffectParameterType.Int32;
                }
                if (value is string) {
                    return EffectParameterType.String;
                }
                if (value is TextureCube) {
                    return EffectParameterType.TextureCube;
                }
                if (value is Texture2D) {
                    return EffectParameterType.Texture2D;
                }
                if (value is Texture) {
                    return EffectParameterType.Texture;
                }
                if (value == null) {
                    return EffectParameterType.Void;
                }
                return EffectParameterType.Single;
            }
        }

        internal EffectParameter Clone() {
            EffectParameter copy = new EffectParameter(Name);
            ICloneable cloneable = value as ICloneable;
            copy.value = cloneable != null && value is Array ? cloneable.Clone() : value;
            return copy;
        }

        public void SetValue(bool value) { this.value = value; }
        public void SetValue(int value) { this.value = value; }
        public void SetValue(float value) { this.value = value; }
        public void SetValue(float[] value) { this.value = CopyOf(value); }
        public void SetValue(Vector2 value) { this.value = value; }
        public void SetValue(Vector2[] value) { this.value = CopyOf(value); }
        public void SetValue(Vector3 value) { this.value = value; }
        public void SetValue(Vector3[] value) { this.value = CopyOf(value); }
        public void SetValue(Vector4 value) { this.value = value; }
        public void SetValue(Vector4[] value) { this.value = CopyOf(value); }
        public void SetValue(Matrix value) { this.value = value; }
        public void SetValue(Matrix[] value) { this.value = CopyOf(value); }
        public void SetValue(Texture value) { this.value = value; }
        public void SetValue(string value) { this.value = value; }

        public void SetValueTranspose(Matrix value) {
            this.value = Matrix.Transpose(value);
        }

        public bool GetValueBoolean() { return Get<bool>(); }
        public int GetValueInt32() { return Get<int>(); }
        public float GetValueSingle() { return Get<float>(); }
        public float[] GetValueSingleArray(int count) { return Take(Get<float[]>(), count); }
        public Vector2 GetValueVector2() { return Get<Vector2>(); }
        public Vector2[] GetValueVector2Array() { return CopyOf(Get<Vector2[]>()); }
        public Vector3 GetValueVector3() { return Get<Vector3>(); }
        public Vector3[] GetValueVector3Array() { return CopyOf(Get<Vector3[]>()); }
        public Vector4 GetValueVector4() { return Get<Vector4>(); }
        public Vector4[] GetValueVector4Array() { return CopyOf(Get<Vector4[]>()); }
        public Matrix GetValueMatrix() { return Get<Matrix>(); }
        public Matrix[] GetValueMatrixArray(int count) { return Take(Get<Matrix[]>(), count); }
        public Matrix GetValueMatrixTranspose() { return Matrix.Transpose(Get<Matrix>()); }
        public Texture2D GetValueTexture2D() { return value as Texture2D; }
        public TextureCube GetValueTextureCube() { return value as TextureCube; }
        public string GetValueString() { return value as string; }

        private T Get<T>() {
            if (value == null) {
                return default(T);
            }
            if (!(value is T)) {
                throw new InvalidCastException("Parameter " + Name + " holds a " + value.GetType().Name + ", not a " + typeof(T).Name);
            }
            return (T)value;
        }

        private static T[] CopyOf<T>(T[] source) {
            return source == null ? null : (T[])source.Clone();
        }

        private static T[] Take<T>(T[] source, int count) {
            if (source == null) {
                return null;
            }
            T[] result = new T[Math.Min(count, source.Length)];
            Array.Copy(source, result, result.Length);
            return result;
        }
    }
}
