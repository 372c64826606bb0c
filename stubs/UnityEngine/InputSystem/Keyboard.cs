// Stand-in for UnityEngine.InputSystem.Keyboard (Unity Input System): the current keyboard and its IME switch as plain fields.
namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public bool imeEnabled;
        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;
    }
}
