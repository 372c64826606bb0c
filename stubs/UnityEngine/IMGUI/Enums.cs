// Stand-in for the IMGUI and texture enums of UnityEngine (Unity engine): the values the plug-in names, plus EventType.Used and FocusType.Keyboard that the stand-ins use.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum IMECompositionMode { Auto, On, Off }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
}
