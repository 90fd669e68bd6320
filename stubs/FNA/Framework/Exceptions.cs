// Stand-in for FNA's NoSuitableGraphicsDeviceException (Microsoft.Xna.Framework.Graphics) and
// NoAudioHardwareException (Microsoft.Xna.Framework.Audio): what a missing device throws.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics {
    [Serializable]
    public sealed class NoSuitableGraphicsDeviceException : Exception {
    }
}

namespace Microsoft.Xna.Framework.Audio {
    [Serializable]
    public sealed class NoAudioHardwareException : ExternalException {
    }
}
