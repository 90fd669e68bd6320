/*
 * Component builder for repQuest: Kind and the static KindCode return the same code, and Instance
 * builds a RepQuestMailComponent from the config.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Mail.MailComponents {
    [Obfuscation(Exclude = true)]
    public sealed class RepQuestMailComponentBuilder : IComponentBuilder {
        public string Kind() {
            return "repQuest";
        }

        public static string KindCode() {
            return "repQuest";
        }

        public object Instance(Blob config) {
            return new RepQuestMailComponent(config);
        }
    }
}
