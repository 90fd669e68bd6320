/*
 * Holds a body type's dimensions, animation references and the set of model layer names it
 * supports, all read from a config blob in the constructor. Accessory validation calls
 * ValidateLayers to reject models that carry layers outside that set.
 */
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;

namespace Dornenor.Characters
{
    public class CharacterBodyType
    {
        public string Code;
        public float ShoulderHeight;
        public float BodyHeight;
        public float BodyRadius;
        public float RiserRadius;
        public float RiserHeight;
        public string BoneAnimations;
        public string TPoseEmote;
        public bool IgnoreAccessories;
        public Vector3F ModelCenterBias;
        public Vector3F TopHeadOffset;
        public HashSet<string> Layers;

        public CharacterBodyType(Blob config)
        {
            Code = config.GetString("code");
            ShoulderHeight = (float)config.GetDouble("shoulderHeight");
            BodyHeight = (float)config.GetDouble("bodyHeight");
            BodyRadius = (float)config.GetDouble("bodyRadius");
            RiserRadius = (float)config.GetDouble("riserRadius");
            RiserHeight = (float)config.GetDouble("riserHeight");
            BoneAnimations = config.GetString("boneAnimations");
            TPoseEmote = config.GetString("tposeEmote");
            IgnoreAccessories = config.GetBool("ignoreAccessories", false);
            ModelCenterBias = config.GetBlob("centerBias").GetVector3F();
            TopHeadOffset = config.GetBlob("topHeadOffset").GetVector3F();
            Layers = new HashSet<string>();
            // This set is the whitelist that ValidateLayers checks model layers against.
            Layers.AddAll(config.GetList("layers").Select(x => x.GetString()));
        }

        /// <summary>
        /// Eye height is taken to be the shoulder height.
        /// </summary>
        public double EyeHeightFromGround()
        {
            return ShoulderHeight;
        }

        /// <summary>
        /// Throws at the first layer missing from Layers, naming the model and the body type; an
        /// empty sequence passes.
        /// </summary>
        public void ValidateLayers(IEnumerable<string> layers, string model)
        {
            foreach (var e in layers)
            {
                if (!Layers.Contains(e)) throw new System.Exception("Model '" + model + "' has a layer '" + e + "' which is not mapped to body type '" + Code + "'");
            }
        }

        public void Validate()
        {
        }

        /// <summary>
        /// Points from the shoulder-height reference down to the ground; for example, a
        /// ShoulderHeight of 1.5 gives (0, -1.5, 0).
        /// </summary>
        public Vector3D BottomOffset()
        {
            return new Vector3D(0.0, -ShoulderHeight, 0.0);
        }
    }
}
