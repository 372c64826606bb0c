// Stand-in for the game's three staffs (torque, void, zero gravity): each has a projectile spawn point.
using UnityEngine;

public partial class ItemStaffTorque : MonoBehaviour { public Transform projectileSpawnPoint; }
public partial class ItemStaffVoid : MonoBehaviour { public Transform projectileSpawnPoint; }
public partial class ItemStaffZeroGravity : MonoBehaviour { public Transform projectileSpawnPoint; }
