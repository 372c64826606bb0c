// Stand-in for the game's PlayerVoiceChat (a player's voice): recorder and local voice; the tick lets a living local player transmit.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

public partial class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public Recorder recorder;
    public LocalVoice localVoice;
    void Update() => TransmitEnabledTick();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void TransmitEnabledTick() { if (recorder) recorder.TransmitEnabled = photonView && photonView.IsMine && playerAvatar && !playerAvatar.isDisabled; }
}
