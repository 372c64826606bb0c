using System;
using UnityEngine;

namespace HostToolkit
{
    // On becoming host, take over every grabbable object: mark it as master-owned,
    // pin its interpolation targets to where it stands now and restore rb.isKinematic
    // from its own state so the physics keeps running locally.
    static class MasterPromote
    {
        public static void Run()
        {
            int n = 0, revived = 0;
            foreach (var pg in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
            {
                // Objects already marked master are skipped, so running this again only touches
                // objects not yet taken over.
                if (pg == null || pg.isMaster) continue;
                pg.isMaster = true;
                // revived counts every object taken over, including enemies, players and ones
                // without a rigidbody; n counts only those whose physics state was reset.
                revived++;
                if (pg.isEnemy || pg.isPlayer) continue;  // nothing to simulate here
                if (pg.rb == null) continue;
                var pos = pg.transform.position;
                var rot = pg.transform.rotation;
                pg.spawned = true;
                pg.targetPos = pos;  pg.targetRot = rot;
                pg.prevTargetPos = pos;  pg.prevTargetRot = rot;
                // The object stays kinematic if its own flag is set or if either timer is still
                // running.
                bool shouldBeKinematic = pg.isKinematic || pg.timerAlterDeactivate > 0f
                                         || pg.overrideKinematicTimer > 0f;
                pg.rb.isKinematic = shouldBeKinematic;
                n++;
            }
            if (revived > 0)
                Plugin.Log.LogInfo(string.Format("[HostToolkit] 当上主机：接管了 {0} 个可抓取物体（其中 {1} 个恢复了物理）", revived, n));
        }
    }
}
