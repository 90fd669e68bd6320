/*
 * Gives this partial script class its code string and a shared static Instance.
 */
namespace Dornenor.Behavior.Scripts {
    public partial class FindInsectsScript : IScript {
        public static FindInsectsScript Instance = new FindInsectsScript();

        public string Code() {
            return "dornenor.script.FindInsectsScript";
        }
    }
}
