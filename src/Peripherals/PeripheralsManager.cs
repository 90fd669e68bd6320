/*
 * Every method here has an empty body, so calls about key bindings, sky colour, walking position
 * or flushing return at once; the type holds no state.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Input;
using Dornenor.Logic;
using Color = Microsoft.Xna.Framework.Color;

namespace Dornenor.Peripherals {
    public class PeripheralsManager {
        public void RequestRainbow() {
        }

        public void Initialize() {
        }

        public void Dispose() {
        }

        public void SetKeyBindings(List<InputMapping> gameLogicalColoredMappings) {
        }

        public void SetSkyColor(Color fromLinearVec3ToSrgbColor) {
        }

        public void WalkOver(Vector3I? standingPosition, Vector3D position, EntityUniverseFacade facade) {
        }

        public void Flush() {
        }
    }
}
