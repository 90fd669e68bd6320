// Stand-in for FNA's Microsoft.Xna.Framework.Input GamePad and its state types, and
// Microsoft.Xna.Framework.PlayerIndex: no game pad is connected, so every state is idle.
using System;

namespace Microsoft.Xna.Framework {
    public enum PlayerIndex {
        One,
        Two,
        Three,
        Four
    }
}

namespace Microsoft.Xna.Framework.Input {
    [Flags]
    public enum Buttons {
        DPadUp = 0x00000001,
        DPadDown = 0x00000002,
        DPadLeft = 0x00000004,
        DPadRight = 0x00000008,
        Start = 0x00000010,
        Back = 0x00000020,
        LeftStick = 0x00000040,
        RightStick = 0x00000080,
        LeftShoulder = 0x00000100,
        RightShoulder = 0x00000200,
        BigButton = 0x00000800,
        A = 0x00001000,
        B = 0x00002000,
        X = 0x00004000,
        Y = 0x00008000,
        LeftThumbstickLeft = 0x00200000,
        RightTrigger = 0x00400000,
        LeftTrigger = 0x00800000,
        RightThumbstickUp = 0x01000000,
        RightThumbstickDown = 0x02000000,
        RightThumbstickRight = 0x04000000,
        RightThumbstickLeft = 0x08000000,
        LeftThumbstickUp = 0x10000000,
        LeftThumbstickDown = 0x20000000,
        LeftThumbstickRight = 0x40000000
    }

    public struct GamePadThumbSticks {

        public Vector2 Left { get; private set; }
        public Vector2 Right { get; private set; }
    }

    public struct GamePadTriggers {

        public float Left { get; private set; }
        public float Right { get; private set; }
    }

    public struct GamePadState {
        private readonly Buttons buttons;
        public GamePadThumbSticks ThumbSticks { get; private set; }
        public GamePadTriggers Triggers { get; private set; }

        public bool IsButtonDown(Buttons button) {
            return (buttons & button) == button;
        }
    }

    public struct GamePadCapabilities {
        public bool IsConnected { get; internal set; }
    }

    public static class GamePad {
        /// <summary>
        /// The player index is ignored, and an idle state is always returned, where FNA reads the
        /// real controller. GetCapabilities likewise always reports IsConnected as false.
        /// </summary>
        public static GamePadState GetState(PlayerIndex playerIndex) {
            return new GamePadState();
        }

        public static GamePadCapabilities GetCapabilities(PlayerIndex playerIndex) {
            return new GamePadCapabilities();
        }
    }
}
