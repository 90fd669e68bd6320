/*
 * Component builder for postDatedMail: Kind and the static KindCode return the same code, and
 * Instance builds a PostDatedMailComponent from the config.
 */
using System.Reflection;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Mail.MailComponents {
    [Obfuscation(Exclude = true)]
    internal class PostDatedMailComponentBuilder : IComponentBuilder {
        public string Kind() {
            return "postDatedMail";
        }

        public static string KindCode() {
            return "postDatedMail";
        }

        public object Instance(Blob config) {
            return new PostDatedMailComponent(config);
        }
    }
}
