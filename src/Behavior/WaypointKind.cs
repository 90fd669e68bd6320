/*
 * Names a waypoint kind by its code; Equals(WaypointKind) compares codes, while == still compares
 * references.
 */
namespace Dornenor.Behavior
{
    public class WaypointKind
    {
        public string Code;

        public WaypointKind(string code)
        {
            Code = code;
        }

        public bool Equals(WaypointKind other)
        {
            return other.Code.Equals(Code);
        }
    }
}
