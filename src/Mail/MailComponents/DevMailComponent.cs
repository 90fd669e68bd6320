/*
 * Reads the gameVersion string from mail config and parses it into a GameVersion.
 */
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Mail.MailComponents {
    public sealed class DevMailComponent {
        public GameVersion GameVersion { get; private set; }

        public DevMailComponent(Blob config) {
            GameVersion = new GameVersion(config.GetString("gameVersion"));
        }
    }
}
