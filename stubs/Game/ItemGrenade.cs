// Stand-in for the game's ItemGrenade: switched on, its fuse runs; when it ends it explodes, hurting enemies near it, and is gone.
using Photon.Pun;
using UnityEngine;

public partial class ItemGrenade : MonoBehaviour
{
    public PlayerAvatar activator;
    float fuse = 3f;
    void Update() { var t = GetComponent<ItemToggle>(); if (t && t.toggleState && (fuse -= Time.deltaTime) <= 0f) TickEndRPC(default); }
    public void SetActivator(PlayerAvatar _player) => activator = _player;
    void TickEndRPC(PhotonMessageInfo _info)
    {
        foreach (var h in FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None))
            if (h && Vector3.Distance(h.transform.position, transform.position) < 4f) h.Hurt(50, h.transform.position - transform.position);
        Destroy(gameObject);
    }
}
