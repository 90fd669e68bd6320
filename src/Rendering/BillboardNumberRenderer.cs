/*
 * Draws whole numbers as rows of digit quads in the 3D scene, each digit taken from a ten-cell
 * strip of the "font1" texture. Callers queue numbers with DrawInteger, and Draw renders every
 * queued number on each call until Purge empties the queue. The digit quads are built once by Init
 * and are static, so every instance shares them. Draw splits each number into digits and places
 * them left to right. It turns each digit about the vertical axis to face the render origin and
 * tilts it using the camera's up vector.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Draw;

namespace Dornenor.Rendering
{
    public class BillboardNumberRenderer
    {
        /// <summary>
        /// One texture region per decimal digit. It also sizes IntCache, and ten slots hold every
        /// digit of int.MaxValue.
        /// </summary>
        private const int RegionCount = 10;
        private static Vector4F[] _fontRegions;
        private static Texture2D _fontTexture;
        private static float _numberSpacingFraction;

        /// <summary>
        /// Indexed by digit value, so entry 7 is the quad textured with the glyph for 7.
        /// </summary>
        private static readonly List<TextureVertexDrawable> NumberDrawables = new List<TextureVertexDrawable>();
        /// <summary>
        /// Scratch buffer shared by all instances. Draw fills it with digits least significant
        /// first.
        /// </summary>
        private static readonly int[] IntCache = new int[RegionCount];

        /// <summary>
        /// Draw does not clear this queue, so a queued number is drawn on every Draw until Purge is
        /// called.
        /// </summary>
        private readonly List<IntegerDrawCall3D> _drawCalls = new List<IntegerDrawCall3D>();

        /// <summary>
        /// Builds a square of side 2 × DockedItemCountBillboardRadius centred on the origin in the
        /// XY plane. Its UVs span the given region, with X..Z across and Y at the top edge, W at
        /// the bottom.
        /// </summary>
        private static TextureVertexDrawable BuildDrawable(Vector4F vec)
        {
            var vertices = new TextureVertex[4];

            vertices[0].Color = Color.White;
            vertices[1].Color = Color.White;
            vertices[2].Color = Color.White;
            vertices[3].Color = Color.White;

            vertices[0].Position =
                new Vector3F(-Constants.DockedItemCountBillboardRadius, -Constants.DockedItemCountBillboardRadius, 0);
            vertices[1].Position =
                new Vector3F(-Constants.DockedItemCountBillboardRadius, Constants.DockedItemCountBillboardRadius, 0);
            vertices[2].Position =
                new Vector3F(Constants.DockedItemCountBillboardRadius, Constants.DockedItemCountBillboardRadius, 0);
            vertices[3].Position =
                new Vector3F(Constants.DockedItemCountBillboardRadius, -Constants.DockedItemCountBillboardRadius, 0);

            vertices[1].Texture = new Vector2F(vec.X, vec.Y);
            vertices[0].Texture = new Vector2F(vec.X, vec.W);

            vertices[3].Texture = new Vector2F(vec.Z, vec.W);
            vertices[2].Texture = new Vector2F(vec.Z, vec.Y);

            return new TextureVertexDrawable(vertices, 4);
        }

        public void Purge()
        {
            _drawCalls.Clear();
        }

        public void Draw(DeviceContext graphics, Vector3D renderOrigin, ref Matrix4F matrix)
        {
            // Returning before Init means the font texture is not loaded while nothing is queued.
            if (_drawCalls.Count == 0) return;
            Init(graphics);

            graphics.PushRenderState();
            graphics.PushShader();
            graphics.SetShader(graphics.GetShader("NameTag"));
            graphics.SetTexture(_fontTexture);

            foreach (var drawCall in _drawCalls)
            {
                var num = drawCall.Num;
                var size = 0;
                // Peels off decimal digits, so 407 fills IntCache with 7, 0, 4 and sets size to 3.
                // A value of 0 leaves size at 0, so nothing is drawn for it.
                while (num != 0)
                {
                    IntCache[size++] = num % 10;
                    num = num / 10;
                }

                // Longer numbers are shrunk. One digit gives 1.0 × Scale and three digits give 0.6
                // × Scale; at six or more digits the factor is zero or negative.
                var scale = (1.2f - (size * 0.2f)) * drawCall.Scale;

                var drawSpaces = 0;
                // Walks the cache backwards so the most significant digit takes the first slot.
                for (var i = size - 1; i >= 0; i--)
                {
                    var target = drawCall.Location;

                    var delta = target - renderOrigin;
                    var facingVector = delta.ToVector3F();
                    var heading = new Vector2F(facingVector.X, facingVector.Z);

                    // A number directly above or below the render origin has no horizontal
                    // heading, so its digits are skipped.
                    if (heading.LengthSquared() > 0)
                    {
                        var drawable = NumberDrawables[IntCache[i]];

                        // Each digit moves one radius further along local X, plus a 0.02 gap, all
                        // scaled. With scale 0.6 and radius r, the second digit sits at (r + 0.02)
                        // × 0.6.
                        var position = new Vector3D((drawSpaces++ * Constants.DockedItemCountBillboardRadius + 0.02f) * scale, 0, 0) + drawCall.Offset;

                        // Adds π to the heading angle so the quad's front turns toward the render
                        // origin rather than away from it.
                        var rotate = heading.ToAngle() + (float)3.14159265;

                        Matrix4F view = graphics.GetViewMatrix();
                        // Inverting the view and zeroing its translation row leaves only the
                        // camera's rotation. Transforming UnitY by it gives the camera's up vector
                        // in world space.
                        Matrix4F rotation = view.Inverted();
                        rotation.M41 = rotation.M42 = rotation.M43 = 0.0f;
                        var upVector = Vector3F.Transform(Vector3F.UnitY, ref rotation);
                        // The negated absolute angle of that up vector in the XY plane becomes the
                        // tilt about X, so the tilt is never positive.
                        var lookAt = -Math.Abs(new Vector2F(upVector.X, upVector.Y).ToAngle());

                        Matrix4F matrixRot = Matrix4F.CreateFromAxisAngle(Vector3F.UnitX, lookAt);

                        // The order matters: scale the quad, shift it into its digit slot, turn it
                        // to face the origin, then move it out to the number's location relative
                        // to the origin. The matrix passed to Draw is applied last.
                        matrixRot = matrixRot.Scale(scale);
                        matrixRot = matrixRot.Translate(position.ToVector3F());
                        matrixRot = matrixRot.Rotate(rotate, Vector3F.UnitY);
                        matrixRot = matrixRot.Translate(facingVector);

                        Matrix4F m = matrixRot.Multiply(ref matrix);

                        drawable.Render(graphics, ref m);
                    }
                }

            }

            // Popped in reverse order of the pushes at the start of Draw.
            graphics.PopShader();
            graphics.PopRenderState();
        }

        public void DrawInteger(int num, Vector3D location, Vector3D offset, float scale = 1.0f)
        {
            _drawCalls.Add(new IntegerDrawCall3D(num, location, offset, scale));
        }

        /// <summary>
        /// Loads the texture and builds the ten digit quads lazily. It rebuilds them after the
        /// texture has been disposed.
        /// </summary>
        private static void Init(DeviceContext graphics)
        {
            // Work is done only when no quads exist yet or the texture is gone.
            if (NumberDrawables.Count > 0 && _fontTexture != null && !_fontTexture.IsDisposed) return;

            if (_fontTexture != null && _fontTexture.IsDisposed)
            {
                NumberDrawables.Clear();
            }

            _fontTexture = graphics.GetTexture("font1");
            _fontRegions = new Vector4F[RegionCount];

            // Integer division sets each cell's width. A 320-pixel texture gives 32-pixel cells
            // and a fraction of 0.1. A 325-pixel texture gives 32/325 ≈ 0.098, leaving the last
            // few pixels unused.
            int regionWidth = _fontTexture.Width / RegionCount;
            _numberSpacingFraction = (float)regionWidth / (float)_fontTexture.Width;

            for (var i = 0; i < RegionCount; i++)
            {
                // Region i covers U from fraction × i to fraction × (i + 1) across the full
                // height, so digit 3 spans 0.3..0.4 when the fraction is 0.1.
                _fontRegions[i] = new Vector4F(_numberSpacingFraction * i, 0, _numberSpacingFraction + (_numberSpacingFraction * i), 1);
            }

            for (var i = 0; i < RegionCount; i++)
            {
                NumberDrawables.Add(BuildDrawable(_fontRegions[i]));
            }
        }
    }

    internal struct IntegerDrawCall3D
    {
        public int Num;
        public Vector3D Location;
        public Vector3D Offset;
        public float Scale;

        public IntegerDrawCall3D(int num, Vector3D location, Vector3D offset, float scale = 1.0f)
        {
            Num = num;
            Location = location;
            Offset = offset;
            Scale = scale;
        }
    }
}
