/*
 * Registers the "waterCrop" kind and builds WaterCropComponent from its config, ignoring the
 * server flag.
 */
using System.Reflection;
using Plukit.Base;

namespace Dornenor.Achievements
{
    [Obfuscation(Exclude = true)]
    internal sealed class WaterCropComponentBuilder : IAchievementComponentBuilder
    {
        public string Kind()
        {
            return "waterCrop";
        }

        public IAchievementComponent Instance(Blob config, bool validate, bool server)
        {
            return new WaterCropComponent(config, validate);
        }
    }
}
