// Stand-in for the game's PlayerAvatar (one per player): identity, state flags, links to its parts; death, revive, spawn; tumble wings shown for a given time.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    /// <summary>
    /// Death and revive are guarded by deadSet, so repeat calls do nothing. Death disables the
    /// avatar, zeroes health and shows the death head above it; for the local player it also adds a
    /// spectate camera. Revive removes that camera, moves the avatar to the head and restores at
    /// least 1 health. Override timers count down in Update, which also hides the wings once their
    /// timer ends.
    /// </summary>
    public static PlayerAvatar instance;
    public string playerName = "", steamID = "";
    public int playerPing;
    public bool isLocal, deadSet, isDisabled, isTumbling, spectating;
    public Vector3 clientPosition, clientPositionCurrent;
    public Quaternion clientCameraRotation = Quaternion.identity;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public float pupilSizeOverride, pupilSizeOverrideTimer, tumbleWingsTimer;
    internal GameObject tumbleWings;   // the wings child (renderer, flap sound), shown while tumbleWingsTimer runs
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        clientPositionCurrent = clientPosition = transform.position;
        if (localCamera) clientCameraRotation = localCamera.transform.rotation;
        if (pupilSizeOverrideTimer > 0f) pupilSizeOverrideTimer -= Time.deltaTime;
        if (tumbleWingsTimer > 0f) tumbleWingsTimer -= Time.deltaTime;
        if (tumbleWings) tumbleWings.SetActive(tumbleWingsTimer > 0f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int _enemyIndex)
    {
        if (deadSet) return;
        deadSet = isDisabled = true;
        if (playerHealth) playerHealth.health = 0;
        if (tumble) tumble.TumbleSet(false, false, true);
        if (playerDeathHead) { playerDeathHead.transform.position = transform.position + Vector3.up; playerDeathHead.triggered = true; playerDeathHead.gameObject.SetActive(true); }
        if (isLocal) { spectating = true; new GameObject("Spectate Camera").AddComponent<SpectateCamera>().transform.position = transform.position + Vector3.up * 3f; }
    }
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        deadSet = isDisabled = spectating = false;
        if (playerHealth) playerHealth.health = Mathf.Max(1, playerHealth.health);
        if (playerDeathHead) { transform.position = playerDeathHead.transform.position; playerDeathHead.triggered = playerDeathHead.inExtractionPoint = false; playerDeathHead.gameObject.SetActive(false); }
        if (isLocal && SpectateCamera.instance) Destroy(SpectateCamera.instance.gameObject);
    }
    public void Spawn(Vector3 _position, Quaternion _rotation, bool _a2)
    {
        transform.position = clientPosition = clientPositionCurrent = _position;
        transform.rotation = _rotation;
        if (playerAvatarVisuals) playerAvatarVisuals.visualPosition = _position;
    }
    public void ForceImpulse(Vector3 _force)
    {
        var pc = isLocal ? PlayerController.instance : null;
        if (pc && pc.rb) pc.rb.linearVelocity += _force;
        else transform.position += _force * Time.fixedDeltaTime;
    }
    public void OverridePupilSize(float _size, int _priority, float _springIn, float _dampIn, float _springOut, float _dampOut, float _time) { pupilSizeOverride = _size; pupilSizeOverrideTimer = _time; }
    [PunRPC]
    void OverridePupilSizeActivateRPC(bool _active, float _size, int _priority, float _springIn, float _dampIn, float _springOut, float _dampOut, float _time) { if (_active) OverridePupilSize(_size, _priority, _springIn, _dampIn, _springOut, _dampOut, _time); else pupilSizeOverrideTimer = 0f; }
    public void OverrideTumbleWings(bool _a0, float _time) { tumbleWingsTimer = _time; if (tumbleWings) tumbleWings.SetActive(true); }
}

// The avatar's visible body: where it is drawn and whether the local player sees their own body.
public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 visualPosition;
    public float showSelfTimer;
    void Update() { if (playerAvatar) visualPosition = playerAvatar.transform.position; if (showSelfTimer > 0f) showSelfTimer -= Time.deltaTime; }
    public void ShowSelfOverride(float _time) => showSelfTimer = _time;
}

// The avatar's cosmetics: the colour indices it wears (null = the equipped ones).
public partial class PlayerCosmetics : MonoBehaviour
{
    public int[] colors = new int[0];
    public void SetupColors(bool _a0, int[] _colors) => colors = _colors ?? (MetaManager.instance ? MetaManager.instance.colorsEquipped : new int[0]);
}
