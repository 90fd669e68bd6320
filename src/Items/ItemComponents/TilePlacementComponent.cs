/*
 * Reads how a placeable tile item sits in the hand: offset, scale and rotation, each optional. The
 * rotation angles are turned into a single matrix once, in the constructor, and only that matrix
 * is kept.
 */
using System;
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Items.ItemComponents
{
    public sealed class TilePlacementComponent
    {
        public Vector3F InHandOffset { get; private set; }
        public Matrix4F InHandRotationMatrix { get; private set; }
        public double InHandScale { get; private set; }

        public TilePlacementComponent(Blob config)
        {
            // Each key is checked with Contains and replaced by a neutral value when missing: zero
            // offset, scale 1.0, and zero rotation, which yields an identity matrix.
            this.InHandOffset = config.Contains("inHandOffset") ? config.GetBlob("inHandOffset").GetVector3F() : Vector3F.Zero;
            this.InHandScale = config.Contains("inHandScale") ? config.GetDouble("inHandScale") : 1.0;
            var inHandRotation = config.Contains("inHandRotation") ? config.GetBlob("inHandRotation").GetVector3F() : Vector3F.Zero;
            // The matrix is the X rotation multiplied by the Y rotation, then by the Z rotation.
            // Reordering the multiplications changes the resulting orientation whenever more than
            // one angle is non-zero.
            this.InHandRotationMatrix = Matrix4F.Multiply(Matrix4F.Multiply(Matrix4F.CreateRotationX(inHandRotation.X), Matrix4F.CreateRotationY(inHandRotation.Y)), Matrix4F.CreateRotationZ(inHandRotation.Z));
        }
    }

    [Obfuscation(Exclude = true)]
    public sealed class TilePlacementComponentBuilder : IComponentBuilder
    {
        public string Kind()
        {
            return KindCode();
        }

        public static string KindCode()
        {
            return "tilePlacement";
        }

        public object Instance(Blob config)
        {
            return new TilePlacementComponent(config);
        }
    }
}
