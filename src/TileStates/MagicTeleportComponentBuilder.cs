/*
 * Registers "magicTeleport" as a component kind and builds a MagicTeleportComponent from each
 * config blob passed to Instance.
 */
using System;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.TileStates {
    internal sealed class MagicTeleportComponentBuilder : IComponentBuilder {

        public static string KindCode = "magicTeleport";

        public String Kind() {
            return KindCode;
        }

        public Object Instance(Blob config) {
            return new MagicTeleportComponent(config);
        }
    }
}
