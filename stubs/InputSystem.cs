// Stand-in for Unity's Input System keyboard (UnityEngine.InputSystem): the keys that src/ reads,
// pressed by the stand-in game.
namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; set; }
    }

    public class Keyboard
    {
        // Null while no keyboard is connected.
        public static Keyboard current { get; set; }

        public KeyControl f3Key { get; } = new KeyControl();
        public KeyControl f4Key { get; } = new KeyControl();
    }
}
