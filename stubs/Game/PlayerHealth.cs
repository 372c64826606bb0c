// Stand-in for the game's PlayerHealth: health and max health; Hurt lowers it (death at 0), HealOther raises it; eye colour overrides.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerHealth : MonoBehaviour
{
    public enum EyeOverrideState { None, Red, Green, Pink, Orange, Black, Yellow }
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;
    public bool godMode;
    public Light eyeLight;
    Material eyeMaterial, pupilMaterial;
    bool overrideEyeActive;
    public EyeOverrideState overrideEyeState;
    float overrideEyeTimer;
    void Update() { if (overrideEyeActive && (overrideEyeTimer -= Time.deltaTime) <= 0f) { overrideEyeActive = false; overrideEyeState = EyeOverrideState.None; } }
    public void EyeMaterialOverride(EyeOverrideState _state, float _time, int _priority) { overrideEyeActive = true; overrideEyeState = _state; overrideEyeTimer = _time; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, bool _savingGrace, int _enemyIndex = -1, bool _hurtOther = false)
    {
        if (godMode || _damage <= 0 || !playerAvatar || playerAvatar.deadSet) return;
        health = Mathf.Max(0, health - _damage);
        if (health == 0) playerAvatar.PlayerDeath(_enemyIndex);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int _damage, Vector3 _hurtPosition, bool _savingGrace, int _enemyIndex = -1) => Hurt(_damage, _savingGrace, _enemyIndex, true);
    public void HealOther(int _healAmount, bool _effect) { if (playerAvatar && !playerAvatar.deadSet && _healAmount > 0) health = Mathf.Min(maxHealth, health + _healAmount); }
}
