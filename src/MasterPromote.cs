/*
 * Run makes one pass over every PhysGrabObject in the scene, marks each non-master one as master,
 * and pins each ordinary rigid-body object's targets to its current pose, then logs how many were
 * converted and restored.
 */
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// 当上主机的那一刻统一接管所有可抓取物体：isMaster 置真；
    /// 玩家、敌人和没有刚体的只改这个标志，其余在原地重设目标位姿，
    /// 暂停中的保持静止刚体，其他的唤醒物理。
    /// </summary>
    internal static class MasterPromote
    {
        public static void Run()
        {
            int restored = 0, converted = 0;
            foreach (var pho in Object.FindObjectsOfType<PhysGrabObject>())
            {
                if (!pho || pho.isMaster) continue;   // 已经是主机状态的不用再处理
                pho.isMaster = true;
                converted++;

                // Players, enemies and objects without a Rigidbody still count as converted but
                // skip the pose reset, so converted can exceed restored.
                if (pho.isEnemy || pho.isPlayer || !pho.rb) continue;

                var curPos = pho.transform.position;
                var curRot = pho.transform.rotation;
                pho.spawned = true;
                // Current and previous targets all take the present transform, leaving no
                // difference between them.
                pho.targetPos = curPos;
                pho.targetRot = curRot;
                pho.prevTargetPos = curPos;
                pho.prevTargetRot = curRot;
                // Either a positive deactivation timer or a positive kinematic override counts as
                // parked.
                bool parked = pho.timerAlterDeactivate > 0f || pho.overrideKinematicTimer > 0f;
                pho.rb.isKinematic = parked;   // 暂停中的保持静止，其余交回物理
                if (!parked) pho.rb.WakeUp();
                if (pho.photonTransformView) pho.photonTransformView.ThrottleDivisorSet(1);
                restored++;
            }
            if (converted > 0)
                Plugin.Log.LogInfo($"[HostToolkit] 当上主机：接管了 {converted} 个可抓取物体（其中 {restored} 个恢复了物理）");
        }
    }
}
