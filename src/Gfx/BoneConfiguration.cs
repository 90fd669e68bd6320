/*
 * Represents one node of a bone hierarchy. Each node has a fixed offset from its parent, optional
 * indices into a per-frame BoneState.Data array for a position and a rotation, a bone index into
 * the state's matrix-transform slots, a rotation order and an axis mode. NormalizeFrames is run
 * over all frames to scale offsets and positions, remap axes and convert rotation degrees to
 * radians, recursing into the children. ResolveMatrix is then called per node, parent before
 * child; it turns the state into a rotation matrix and a rotation point that the child receives as
 * its parent inputs. BuildConfigurations flattens the tree so callers can find nodes by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Gfx
{
    public sealed class BoneConfiguration
    {
        /// <summary>
        /// Filled by AddChild; this order is the traversal order used by NormalizeFrames, ReadZBias
        /// and BoneCount.
        /// </summary>
        internal readonly List<BoneConfiguration> Children = new List<BoneConfiguration>();
        private readonly AxisMode _axisMode;
        private readonly int _boneIndex;
        private readonly RotationMode _mode;
        private readonly int _positionIndex;
        private readonly int _rotationIndex;

        /// <summary>
        /// Not readonly because NormalizeFrames rescales and remaps it in place, so that call must
        /// happen once per configuration.
        /// </summary>
        private Vector3F _offset;
        internal int Zbias;

        /// <summary>
        /// Null until BuildConfigurations runs; BoneQuery reads its Length when it is constructed.
        /// </summary>
        public BoneConfiguration[] Configurations;

        internal BoneConfiguration(string name, Vector3F offset, int posIdx, int rotIdx, int boneIdx, RotationMode mode, AxisMode axisMode, int zbias)
        {
            Name = name;
            _offset = offset;
            _positionIndex = posIdx;
            _rotationIndex = rotIdx;
            _boneIndex = boneIdx;
            _mode = mode;
            _axisMode = axisMode;
            Zbias = zbias;
        }

        public string Name { get; private set; }

        public void AddChild(BoneConfiguration child)
        {
            Children.Add(child);
        }

        /// <summary>
        /// Builds the rotation directly from Euler angles in radians, with a zero translation row
        /// and M44 = 1. With all angles 0, each cosine is 1 and each sine is 0, so M11, M22 and M33
        /// become 1 and every other term cancels to 0, giving the identity.
        /// </summary>
        public Matrix4F RotationXYZ(Vector3F rotation)
        {
            var ca = Math.Cos(rotation.X);
            var sa = Math.Sin(rotation.X);
            var cb = Math.Cos(rotation.Y);
            var sb = Math.Sin(rotation.Y);
            var cc = Math.Cos(rotation.Z);
            var sc = Math.Sin(rotation.Z);

            Matrix4F ret;

            ret.M11 = (float)(cb * cc);
            ret.M12 = (float)((cb * sc * ca) + (-sb * -sa));
            ret.M13 = (float)((cb * sc * sa) + (-sb * ca));
            ret.M14 = 0f;

            ret.M21 = (float)(-sc);
            ret.M22 = (float)(cc * ca);
            ret.M23 = (float)(cc * sa);
            ret.M24 = 0f;

            ret.M31 = (float)(sb * cc);
            ret.M32 = (float)((sb * sc * ca) + (cb * -sa));
            ret.M33 = (float)((sb * sc * sa) + (cb * ca));
            ret.M34 = 0f;

            ret.M41 = 0f;
            ret.M42 = 0f;
            ret.M43 = 0f;
            ret.M44 = 1f;

            return ret;
        }

        public Matrix4F ResolveMatrix(BoneState state, Matrix4F parentRotationMatrix, Vector3F parentOrigin, out Vector3F rotationPoint)
        {
            // A node without a position slot sits at the parent origin; otherwise the animated
            // position is added to it.
            var position = _positionIndex == -1 ? parentOrigin : (state.Data[_positionIndex] + parentOrigin);

            // The fixed offset is transformed as a row vector by the full parent matrix, including
            // its translation row M41-M43, so it follows the parent's rotation.
            var offset = new Vector3F(
                _offset.X * parentRotationMatrix.M11 + _offset.Y * parentRotationMatrix.M21 + _offset.Z * parentRotationMatrix.M31
                    + parentRotationMatrix.M41,
                _offset.X * parentRotationMatrix.M12 + _offset.Y * parentRotationMatrix.M22 + _offset.Z * parentRotationMatrix.M32
                    + parentRotationMatrix.M42,
                _offset.X * parentRotationMatrix.M13 + _offset.Y * parentRotationMatrix.M23 + _offset.Z * parentRotationMatrix.M33
                    + parentRotationMatrix.M43
                );

            position.X += offset.X;
            position.Y += offset.Y;
            position.Z += offset.Z;

            // This point becomes the origin that children receive. The returned matrix carries no
            // translation from it; the caller adds that.
            rotationPoint = position;

            // A node without a rotation slot inherits the parent rotation, premultiplied by the
            // per-bone transform when SetMatrixTransform has set one.
            if (_rotationIndex == -1)
            {
                if (!state.IdentityMatrixTransform[_boneIndex])
                {
                    var transform = state.MatrixTransform[_boneIndex];
                    return Matrix4F.Multiply(transform, parentRotationMatrix);
                }
                return parentRotationMatrix;
            }

            var rotation = state.Data[_rotationIndex];

            // An exactly zero rotation takes the same shortcut, skipping the trigonometry; this
            // gives the same result as an identity local rotation.
            if (rotation.X == 0 && rotation.Y == 0 && rotation.Z == 0)
            {
                if (!state.IdentityMatrixTransform[_boneIndex])
                {
                    var transform = state.MatrixTransform[_boneIndex];
                    return Matrix4F.Multiply(transform, parentRotationMatrix);
                }

                return parentRotationMatrix;
            }

            Matrix4F localtransform;
            Matrix4F combined;

            // ZXY multiplies the Z, X and Y rotations in that order; any other mode throws.
            switch (_mode)
            {
                case RotationMode.XYZ:
                    localtransform = RotationXYZ(rotation);
                    break;
                case RotationMode.ZXY:
                    localtransform = Matrix4F.CreateRotationZ(rotation.Z);
                    localtransform = Matrix4F.Multiply(localtransform, Matrix4F.CreateRotationX(rotation.X));
                    localtransform = Matrix4F.Multiply(localtransform, Matrix4F.CreateRotationY(rotation.Y));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The per-bone transform is applied after the local rotation and before the parent
            // rotation.
            if (!state.IdentityMatrixTransform[_boneIndex])
            {
                localtransform = Matrix4F.Multiply(localtransform, state.MatrixTransform[_boneIndex]);
            }

            combined = Matrix4F.Multiply(localtransform, parentRotationMatrix);

            return combined;
        }

        /// <summary>
        /// XPZPYN swaps Y and Z and negates the new Z, so (1, 2, 3) becomes (1, 3, -2).
        /// </summary>
        private Vector3F AdjustAxis(Vector3F v)
        {
            switch (_axisMode)
            {
                case AxisMode.XPYPZP:
                    return v;
                case AxisMode.XPZPYN:
                    return new Vector3F(v.X, v.Z, -v.Y);
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// ZXY rotates the components left, so (1, 2, 3) becomes (2, 3, 1).
        /// </summary>
        private Vector3F AdjustRotationAxis(Vector3F v)
        {
            switch (_mode)
            {
                case RotationMode.XYZ:
                    return v;
                case RotationMode.ZXY:
                    return new Vector3F(v.Y, v.Z, v.X);
            }
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Mutates the shared frame states in place. Positions are scaled and then axis-remapped.
        /// Rotations are reordered for the rotation mode, then axis-remapped, then converted from
        /// degrees to radians, so 90 becomes about 1.5708.
        /// </summary>
        public void NormalizeFrames(List<BoneState> frameStates, float scale)
        {
            _offset = AdjustAxis(_offset * scale);

            if (_positionIndex != -1)
            {
                foreach (var state in frameStates)
                {
                    state.Data[_positionIndex] = AdjustAxis(state.Data[_positionIndex] * scale);
                }
            }

            if (_rotationIndex != -1)
            {
                foreach (var state in frameStates)
                {
                    state.Data[_rotationIndex] = AdjustAxis(AdjustRotationAxis(state.Data[_rotationIndex])) * ((float) Math.PI / 180);
                }
            }

            foreach (var config in Children)
            {
                config.NormalizeFrames(frameStates, scale);
            }
        }

        /// <summary>
        /// Only nodes with a rotation slot accept a transform; any other node throws
        /// ArgumentException.
        /// </summary>
        public void SetMatrixTransform(BoneState data, ref Matrix4F transform)
        {
            if (_rotationIndex == -1)
            {
                throw new ArgumentException();
            }

            // Indexed by _boneIndex, the same slot that ResolveMatrix reads.
            data.MatrixTransform[_boneIndex] = transform;
            // Clearing the identity flag makes ResolveMatrix multiply the stored transform in.
            data.IdentityMatrixTransform[_boneIndex] = false;
        }

        /// <summary>
        /// Named nodes take their z-bias from the config entry under their name; unnamed nodes keep
        /// the constructor value. The call recurses through all children.
        /// </summary>
        public void ReadZBias(Blob config)
        {
            if (Name != null)
            {
                Zbias = (int) config.GetLong(Name);
            }
            foreach (var child in Children)
            {
                child.ReadZBias(config);
            }
        }

        public void BuildConfigurations()
        {
            // Flattens the nodes reachable through Children into an array, which BoneQuery
            // searches by name.
            Configurations = this.Visit(x => x.Children).ToArray();
        }

        /// <summary>
        /// Counts this node plus all descendants, unnamed ones included; BoneQuery uses the count
        /// to size its bone dictionary.
        /// </summary>
        public int BoneCount()
        {
            var ret = 1;
            foreach(var child in Children)
            {
                ret += child.BoneCount();
            }
            return ret;
        }
    }
}
