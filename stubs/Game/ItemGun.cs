// Stand-in for the game's ItemGun: shoots numberOfBullets rays from the muzzle (enemies hit are hurt), recoils, then cools down to Idle.
using UnityEngine;

public partial class ItemGun : MonoBehaviour
{
    /// <summary>
    /// A toggle fires only from Idle; each bullet casts a 100-unit ray with random pitch and yaw
    /// spread, and a hit enemy with health takes 20.
    /// </summary>
    public enum State { Idle, Shooting }
    public State stateCurrent;
    public PhysGrabObject physGrabObject;
    public ItemToggle itemToggle;
    public Transform gunMuzzle;
    public int numberOfBullets = 1;
    public float shootCooldown = 0.3f, gunRecoilForce = 1f, gunRandomSpread = 2f, cameraShakeMultiplier = 1f, cameraImpactMultiplier = 1f;
    public int shotsFired;
    float cooldown;
    void Start() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); if (!itemToggle) itemToggle = GetComponent<ItemToggle>(); }
    void Update()
    {
        if (stateCurrent == State.Shooting && (cooldown -= Time.deltaTime) <= 0f) stateCurrent = State.Idle;
        if (itemToggle && itemToggle.toggleState && stateCurrent == State.Idle) { itemToggle.toggleState = false; Shoot(); }
    }
    public void Shoot()
    {
        var muzzle = gunMuzzle ? gunMuzzle : transform;
        for (int i = 0; i < numberOfBullets; i++)
        {
            var dir = Quaternion.Euler(Random.Range(-gunRandomSpread, gunRandomSpread), Random.Range(-gunRandomSpread, gunRandomSpread), 0f) * muzzle.forward;
            if (Physics.Raycast(muzzle.position, dir, out var hit, 100f, -1, QueryTriggerInteraction.Ignore))
            {
                var e = hit.collider.GetComponentInParent<EnemyParent>();
                if (e && e.Enemy && e.Enemy.HasHealth) e.Enemy.Health.Hurt(20, dir);
            }
            shotsFired++;
        }
        if (physGrabObject && physGrabObject.rb && !physGrabObject.rb.isKinematic) physGrabObject.rb.linearVelocity -= muzzle.forward * gunRecoilForce;
        stateCurrent = State.Shooting;
        cooldown = shootCooldown;
    }
}
