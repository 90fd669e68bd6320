/*
 * Reads one craft animation from config. The "type" string is parsed case-insensitively into
 * CraftAnimationType, throwing with the raw text when no member matches, and then the "from" and
 * "to" vectors are read.
 */
using Plukit.Base;

namespace Dornenor.TileStates
{
    public class CraftAnimationDefinition
    {
        public CraftAnimationType Type;
        public Vector3D From;
        public Vector3D To;

        public CraftAnimationDefinition(Blob config, long duration)
        {
            if (!System.Enum.TryParse(config.GetString("type"), true, out Type))
                throw new System.Exception("Unrecognized craft animation type:"+ config.GetString("type"));
            From = config.GetBlob("from").GetVector3D();
            To = config.GetBlob("to").GetVector3D();
        }
    }
}
