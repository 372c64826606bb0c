// Stand-in for UnityEngine.Event (Unity engine): the current IMGUI event set by StandIn.Gui.Pass; the mouse position is kept in screen GUI space and read back through GUI.matrix and the open areas/scroll views.
namespace UnityEngine
{
    public sealed partial class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        internal Vector2 screen;
        internal string tKind, tText, typed, field;
        internal int tOrd = -1;
        internal float? slide;
        public Vector2 mousePosition => GUI.ToLocal(screen);
        internal Event(EventType t) { type = rawType = t; }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }
}
