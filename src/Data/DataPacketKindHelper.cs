/*
 * Returns the enum member name of a DataPacketKind as text.
 */
using Plukit.Base;

namespace Dornenor.Data
{
    class DataPacketKindHelper
    {
        [AllowBoxing]
        public static string ToString(DataPacketKind kind)
        {
            return kind.ToString();
        }
    }
}
