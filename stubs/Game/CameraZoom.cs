// Stand-in for the game's CameraZoom: the player's cameras and their default and current field of view.
using System.Collections.Generic;
using UnityEngine;

public partial class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public List<Camera> cams = new List<Camera>();
    public float playerZoomDefault = 70f, zoomFinal = 70f;
    void Awake() => Instance = this;
}
