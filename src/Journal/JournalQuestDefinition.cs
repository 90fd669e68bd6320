/*
 * Reads one quest definition from a parsed config blob: a required code, an optional polaroid and
 * icon that default to empty, and an optional quest giver section. The name of the source file is
 * kept for error messages.
 */
using Plukit.Base;

namespace Dornenor.Journal
{
    public class JournalQuestDefinition
    {
        public string Code { get; private set; }
	    public string Polaroid { get; private set; }
	    public string Icon { get; private set; }
	    public string ConfigFile { get; private set; }
        public string QuestGiverNameCode { get; private set; }
        public string QuestGiverCode { get; private set; }

        public JournalQuestDefinition(Blob config, string configFile)
        {
            this.Code = config.GetString("code");
            this.Polaroid = config.GetString("polaroid", "");
            this.Icon = config.GetString("icon", "");
            this.ConfigFile = configFile;
            // Without a "questGiver" section, both giver fields stay null.
            if (config.Contains("questGiver"))
            {
                var questGiverBlob = config.GetBlob("questGiver");
                QuestGiverNameCode = questGiverBlob.GetString("nameCode");
                QuestGiverCode     = questGiverBlob.GetString("code");
            }
        }
    }
}
