// Stand-in for the game's enemy vision: counts how long each player (by view id) is in sight; enough looks trigger it.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyVision : MonoBehaviour
{
    public Enemy enemy;
    public Transform VisionTransform;
    public float DisableTimer;
    const float Range = 8f;
    public int VisionsToTrigger = 10;
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    void Update()
    {
        if (DisableTimer > 0f) { DisableTimer -= Time.deltaTime; return; }
        if (!GameDirector.instance) return;
        var eye = VisionTransform ? VisionTransform.position : transform.position;
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (!p || !p.photonView) continue;
            int id = p.photonView.ViewID;
            bool seen = !p.deadSet && Vector3.Distance(eye, p.transform.position) <= Range
                && !(EnemyDirector.instance && EnemyDirector.instance.debugNoVision.Contains(p.steamID));
            VisionsTriggered.TryGetValue(id, out int n);
            VisionsTriggered[id] = n = seen ? n + 1 : 0;
            VisionTriggered[id] = n >= VisionsToTrigger;
        }
    }
    public void DisableVision(float _time) => DisableTimer = _time;
}
