/*
 * Holds only the kind code string for the "no next action" value.
 */
namespace Dornenor.EntityActions
{
    public sealed class NoNextEntityAction
    {
        public static string KindCode()
        {
            return "dornenor.entityAction.None";
        }
    }
}
