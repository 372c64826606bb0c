// Stand-in for the game's RecordingDirector (trailer camera mode): present only while recording.
using UnityEngine;

public partial class RecordingDirector : MonoBehaviour
{
    public static RecordingDirector instance;
    void Awake() => instance = this;
}
