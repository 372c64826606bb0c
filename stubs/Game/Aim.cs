// Stand-in for the game's Aim (the on-screen crosshair): a rect kept at its default position.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Aim : MonoBehaviour
{
    RectTransform rect;
    Vector2 defaultPosition;
    void Update() => UpdateGrabCursorPosition();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateGrabCursorPosition() { if (rect) rect.anchoredPosition = defaultPosition; }
}
