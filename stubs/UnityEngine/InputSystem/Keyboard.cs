// Stand-in for UnityEngine.InputSystem.Keyboard (Unity Input System): the current keyboard and its IME switch as plain fields.
namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public bool imeEnabled;
        public Vector2 imeCursorPosition;
        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;
        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;
    }
}
