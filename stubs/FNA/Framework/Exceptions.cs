// Stand-in for FNA's NoSuitableGraphicsDeviceException (Microsoft.Xna.Framework.Graphics) and
// NoAudioHardwareException (Microsoft.Xna.Framework.Audio): what a missing device throws.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics {
    [Serializable]
    public sealed class NoSuitableGraphicsDeviceException : Exception {
        public NoSuitableGraphicsDeviceException() {
        }

        public NoSuitableGraphicsDeviceException(string message) : base(message) {
        }

        public NoSuitableGraphicsDeviceException(string message, Exception inner) : base(message, inner) {
        }
    }
}

namespace Microsoft.Xna.Framework.Audio {
    [Serializable]
    public sealed class NoAudioHardwareException : ExternalException {
        public NoAudioHardwareException() {
        }

        public NoAudioHardwareException(string message) : base(message) {
        }

        public NoAudioHardwareException(string message, Exception inner) : base(message, inner) {
        }
    }
}
