// Stand-in for the game's CameraZoom: the player's cameras and their default and current field of view (the cameras are set to the current one each frame).
using System.Collections.Generic;
using UnityEngine;

public partial class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public List<Camera> cams = new List<Camera>();
    public float playerZoomDefault = 70f, zoomFinal = 70f;
    void Awake() => Instance = this;
    void Update() { foreach (var c in cams) if (c) c.fieldOfView = zoomFinal; }
}
