/*
 * Component builder for devMail: Kind and the static KindCode return the same code, and Instance
 * builds a DevMailComponent from the config.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Mail.MailComponents {
    [Obfuscation(Exclude = true)]
    public sealed class DevMailComponentBuilder : IComponentBuilder {
        public string Kind() {
            return "devMail";
        }

        public static string KindCode() {
            return "devMail";
        }

        public object Instance(Blob config) {
            return new DevMailComponent(config);
        }
    }
}
