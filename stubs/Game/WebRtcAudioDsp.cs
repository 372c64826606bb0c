// Stand-in for the voice DSP component on the voice chat object: the three switches, no audio processing.
using UnityEngine;

public partial class WebRtcAudioDsp : MonoBehaviour
{
    public bool AGC = true, NoiseSuppression = true, VAD = true;
}
