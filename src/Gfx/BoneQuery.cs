/*
 * Holds per-instance pose data for a BoneDefinition and turns it into named bone matrices. The
 * definition's query methods write BoneState.Data and set UpdateNeeded. Update then walks the bone
 * tree from the root, passing each node's rotation matrix and rotation point to its children, and
 * stores each node's rotation, translated to its rotation point, under its name. Inverted matrices
 * are built on demand by BuildInvertedBones and cleared whenever Update recomputes. Deallocate
 * resets the state and returns the instance to its definition's pool, after which the methods
 * guarded by _pooled throw.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Gfx
{
    public sealed class BoneQuery
    {
        private readonly Dictionary<string, Matrix4F> _bones;
        private Dictionary<string, Matrix4F> _invertedBones;

        private readonly BoneConfiguration _configuration;
        private readonly Vector3F _offset;
        /// <summary>
        /// Has one data slot per frame slot of the definition and one transform slot per flattened
        /// configuration.
        /// </summary>
        internal BoneState Data;
        private readonly BoneDefinition _parent;

        /// <summary>
        /// Set and cleared only by BoneDefinition's pool methods.
        /// </summary>
        internal bool _pooled = false;

        public bool UpdateNeeded = true;

        internal BoneQuery(BoneDefinition parent, int slots, BoneConfiguration configuration, Vector3F offset)
        {
            _parent = parent;
            _configuration = configuration;
            _offset = offset;

            Data = new BoneState(slots, _configuration.Configurations.Length);
            _bones = new Dictionary<string, Matrix4F>(configuration.BoneCount());
        }

        /// <summary>
        /// Results exist only after Update has run; an unknown name throws.
        /// </summary>
        public Matrix4F BoneMatrix(string bone)
        {
            Matrix4F matrix;
            if (_bones.TryGetValue(bone, out matrix))
            {
                return matrix;
            }

            throw new Exception("Unknown bone: " + bone);
        }

        public bool ContainsBone(string bone)
        {
            return _bones.ContainsKey(bone);
        }

        /// <summary>
        /// Update clears this table, so a lookup throws until BuildInvertedBones runs again.
        /// </summary>
        public Matrix4F InvertedBoneMatrix(string bone)
        {
            return _invertedBones[bone];
        }

        public void BuildInvertedBones()
        {
            if (_pooled)
            {
                throw new Exception();
            }

            if (_invertedBones == null)
            {
                _invertedBones = new Dictionary<string, Matrix4F>(_bones.Count);
            }
            else
            {
                _invertedBones.Clear();
            }

            foreach (var kv in _bones)
            {
                _invertedBones.Add(kv.Key, kv.Value.Inverted());
            }
        }

        public void Update()
        {
            if (_pooled)
            {
                throw new Exception();
            }

            if (!UpdateNeeded)
            {
                return;
            }

            // Clearing prevents inverses of the previous pose from being read after the pose is
            // recomputed.
            if (_invertedBones != null)
            {
                _invertedBones.Clear();
            }

            // The root starts from the identity rotation, with the definition's offset as its
            // origin.
            Visit(_configuration, Matrix4F.Identity, _offset);
            UpdateNeeded = false;
        }

        private void Visit(BoneConfiguration configuration, Matrix4F parentRotationMatrix, Vector3F origin)
        {
            // An unnamed node ends the walk, so none of its descendants get matrices either.
            if (configuration.Name == null)
            {
                return;
            }

            Vector3F rotationPoint;
            var localTransform = configuration.ResolveMatrix(Data, parentRotationMatrix, origin, out rotationPoint);

            // The stored matrix is translated to the rotation point; children receive the
            // untranslated rotation and the point separately.
            _bones[configuration.Name] = localTransform.Translate(rotationPoint);

            foreach (var child in configuration.Children)
            {
                Visit(child, localTransform, rotationPoint);
            }
        }

        /// <summary>
        /// Applies the transform to every configuration with this name. An unknown name changes
        /// nothing except forcing the next Update.
        /// </summary>
        public void SetMatrixTransform(string name, ref Matrix4F transform)
        {
            if (_pooled)
            {
                throw new Exception();
            }

            UpdateNeeded = true;
            var found = 0;
            foreach (var configuration in _configuration.Configurations)
            {
                if (configuration.Name != name)
                {
                    continue;
                }
                configuration.SetMatrixTransform(Data, ref transform);
                found++;
            }
        }

        public bool HasBone(string key)
        {
            return _bones.ContainsKey(key);
        }

        /// <summary>
        /// Clears the bone results and transforms so a reused instance starts empty, then hands it
        /// back to the owning definition's pool.
        /// </summary>
        public static void Deallocate(ref BoneQuery boneQuery)
        {
            boneQuery.UpdateNeeded = true;
            boneQuery._bones.Clear();
            boneQuery.Data.ClearTransforms();
            if (boneQuery._invertedBones != null)
            {
                boneQuery._invertedBones.Clear();
            }

            boneQuery._parent.DeallocateBoneQuery(ref boneQuery);
            boneQuery = null;
        }

        public void ClearMatrixTransforms()
        {
            if (_pooled)
            {
                throw new Exception();
            }

            UpdateNeeded = true;
            Data.ClearTransforms();
        }
    }
}
