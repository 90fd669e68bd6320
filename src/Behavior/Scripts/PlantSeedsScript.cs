/*
 * Gives this partial script class its code string and a shared static Instance.
 */
namespace Dornenor.Behavior.Scripts {
    public partial class PlantSeedsScript : IScript {
        public static PlantSeedsScript Instance = new PlantSeedsScript();

        public string Code() {
            return "dornenor.script.PlantSeedsScript";
        }
    }
}
