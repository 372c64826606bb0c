// Stand-in for the game's HurtCollider: while playerLogic is on, hurts players within reach once a second.
using UnityEngine;

public partial class HurtCollider : MonoBehaviour
{
    public bool playerLogic;
    public PlayerAvatar playerCausingHurtOverride;
    float cooldown;
    void Update()
    {
        if ((cooldown -= Time.deltaTime) > 0f || !playerLogic || !GameDirector.instance) return;
        foreach (var p in GameDirector.instance.PlayerList)
            if (p && !p.deadSet && p.playerHealth && p != playerCausingHurtOverride && Vector3.Distance(p.transform.position, transform.position) < 1f)
            { p.playerHealth.Hurt(10, true, -1, false); cooldown = 1f; }
    }
}
