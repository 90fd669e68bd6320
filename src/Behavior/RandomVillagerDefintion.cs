/*
 * Villager definition whose Store writes a true "random" flag along with the personality code, job
 * code, name and home totem. Both constructors pass straight to the base class.
 */
using Plukit.Base;
namespace Dornenor.Behavior
{
    public class RandomVillagerDefintion : VillagerDefinition
    {
        public RandomVillagerDefintion(string name, VillagerPersonality personality, VillagerJob job, string homeTotem)
            : base(name, personality, job, homeTotem)
        {
        }

        public RandomVillagerDefintion(Blob config): base(config)
        {
        }

        public override void Store(Blob blob)
        {
            blob.SetBool("random", true);
            blob.SetString("personality", Personality.Code);

            // Job may be null, and then no job key is written.
            if (Job != null) blob.SetString("job", Job.Code);
            blob.SetString("name", Name);
            blob.SetString("homeTotem", HomeTotemCode);
        }
    }
}
