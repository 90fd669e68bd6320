/*
 * Renders its one child with a named shader, whose effect technique is looked up from the device
 * context on the first render and cached until ResetContext clears it. The shader is pushed and
 * popped around the child, so the previous shader is active again afterwards. Shader nodes cannot
 * be flattened into a vertex builder. Compiling keeps this node around the compiled child unless
 * that child is already a shader node.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;

namespace Dornenor.Draw {
    public sealed class ShaderDrawable : Drawable {
        private readonly Drawable _drawable;
        private readonly string _shader;

        /// <summary>
        /// Cached lookup result; null means it has not been resolved for the current context.
        /// </summary>
        private EffectTechnique _effectTechnique;

        public ShaderDrawable(string shader, Drawable drawable) {
            _shader = shader;
            _drawable = drawable;
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix) {
            if(_effectTechnique == null) {
                _effectTechnique = context.GetShader(_shader);
            }

            context.PushShader();
            context.SetShader(_effectTechnique);

            _drawable.Render(context, ref matrix);

            context.PopShader();
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff) {
            // Shader nodes cannot be merged into vertex data, so flattening a tree that contains
            // one throws ArgumentException.
            throw new System.ArgumentException();
        }

        public override void ResetContext() {
            // Clearing the cache makes the next Render look the shader up again in whatever
            // context it is given.
            _effectTechnique = null;
            _drawable.ResetContext();
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                _drawable.Dispose();
            }
        }

        public override bool RenderPrepare(DeviceContext graphics) {
            return _drawable.RenderPrepare(graphics);
        }

        public override Drawable Compile() {
            var result = _drawable.Compile();
            // If the compiled child is already a shader node it is returned as is, so the inner
            // shader is kept and this node's shader name is dropped.
            if(result is ShaderDrawable) return result;

            return new ShaderDrawable(_shader, result);
        }

        public override void WriteToStream(MemoryStream stream) {
            stream.WriteVlq((long)DrawableKind.Shader);
            stream.WriteString(_shader);
            _drawable.WriteToStream(stream);
        }

        public static Drawable InstanceFromStream(MemoryStream stream) {
            string shader = stream.ReadString();
            Drawable drawable = ReadFromStream(stream);
            return new ShaderDrawable(shader, drawable);
        }
    }
}
