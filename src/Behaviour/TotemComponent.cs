/*
 * Builds a totem component from configuration. The builder reports the kind code "totem" and
 * passes each config blob to the component constructor, which reads the totem code and precomputes
 * a rotation matrix.
 */
using System;
using Plukit.Base;

namespace Dornenor.Behaviour {

    class TotemComponentBuilder : Core.IComponentBuilder {
        public string Kind() {
            return "totem";
        }

        public object Instance(Blob config) {
            return new TotemComponent(config);
        }
    }

    class TotemComponent {
        public Matrix4F RotationMatrix;
        public string TotemCode { get; private set; }

        public TotemComponent(Blob config) {
            TotemCode = config.GetString("code");

            Vector3F rotationVector = Vector3F.Zero;
            if (config.Contains("rotation")) rotationVector = config.GetBlob("rotation").GetVector3F();

            // The product is composed as (X × Y) × Z. With no "rotation" entry the vector stays
            // zero, so each factor is the identity and so is the result.
            RotationMatrix = Matrix4F.Multiply(
                                Matrix4F.Multiply(
                                    Matrix4F.CreateRotationX(rotationVector.X),
                                    Matrix4F.CreateRotationY(rotationVector.Y)
                                ),
                                Matrix4F.CreateRotationZ(rotationVector.Z)
                             );
        }
    }

}
