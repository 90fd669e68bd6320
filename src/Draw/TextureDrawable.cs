/*
 * Wraps another drawable so that it renders with a named texture, while the other members pass
 * through to the wrapped drawable. Render looks up the texture once through the device context and
 * surrounds the inner drawable's rendering with a texture push and pop.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;

namespace Dornenor.Draw
{
    internal sealed class TextureDrawable : Drawable
    {
        private readonly Drawable _drawable;
        private readonly string _texture;
        private Texture2D _texture2D;

        public TextureDrawable(string texture, Drawable drawable)
        {
            _texture = texture;
            _drawable = drawable;
        }

        public override void Render(DeviceContext context, ref Matrix4F matrix)
        {
            // The texture is fetched on first render and cached until ResetContext clears it, so a
            // new context fetches it again.
            if (_texture2D == null) _texture2D = context.GetTexture(_texture);
            // Pushing before setting and popping afterwards brings back the previous texture once
            // the inner drawable is drawn.
            context.PushTexture();
            context.SetTexture(_texture2D);
            _drawable.Render(context, ref matrix);
            context.PopTexture();
        }

        public override void CompileToVertexBuilder(VertexDrawableBuilder builder, ref Matrix4F matrix, Vector4F[] lighting, Vector4F[] emissives, ColorCorrection filter, float? zbias, uint? emissive, int bottomCutOff)
        {
            throw new System.ArgumentException();
        }

        public override void ResetContext()
        {
            _texture2D = null;
            _drawable.ResetContext();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _drawable.Dispose();
        }

        public override bool RenderPrepare(DeviceContext graphics)
        {
            return _drawable.RenderPrepare(graphics);
        }

        public override Drawable Compile()
        {
            var c = _drawable.Compile();
            // If the compiled inner result is already a TextureDrawable, it is returned as it is,
            // so its own texture applies and this wrapper's texture is dropped.
            if (c is TextureDrawable) return c;
            return new TextureDrawable(_texture, c);
        }

        public override void WriteToStream(MemoryStream stream)
        {
            // Tag 1 marks a texture wrapper, followed by the texture name and then the nested
            // drawable, in the order InstanceFromStream reads them.
            stream.WriteVlq(1);
            stream.WriteString(_texture);
            _drawable.WriteToStream(stream);
        }

        public static Drawable InstanceFromStream(MemoryStream stream)
        {
            var texture = stream.ReadString();
            var drawable = Drawable.ReadFromStream(stream);
            return new TextureDrawable(texture, drawable);
        }
    }
}
